/*
 * Extends the receipt settlement bill list with a feature check on open, an entry-ID filter from
 * the "BillPrimaryKeys" open parameter, drill-downs, and reordering for immediate receipt. The
 * tbQueryBlend and tbQueryBill buttons go through SplitQuery. SplitQuery requires one selected
 * row, loads that bill and hands it to SCReceiveSettleCommonFun to open blend records or the
 * receivable bill list. For the ImmediateReceive conversion, the first AR_RECEIVEBILL target is
 * moved to the front.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Resource;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.BOS;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.ReceiveSettle
{
    /// <summary>
    /// 收款结算单列表插件
    /// </summary>
    [Description("收款结算单列表插件")]
    public class SCReceiveSettleBillListEdit : AbstractListPlugIn
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
           // Keys are upper-cased, so case labels must be upper case; other keys are ignored. The
           // numbers are the type codes SplitQuery switches on.
           switch(e.BarItemKey.ToUpper())
			{
			case "TBQUERYBLEND":
				this.SplitQuery(1);
				break;
			case "TBQUERYBILL":
				this.SplitQuery(2);
				break;
            }
         }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);

            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryReceiptBill"))
            {
                BaseFunction.ShowReceiptBill(this.View);
            }
        }

        private void SplitQuery(int type)
        {
            // Exactly one selected row is required; otherwise the advisory warning is shown and
            // nothing is loaded.
            if (this.ListView.SelectedRowsInfo == null || this.ListView.SelectedRowsInfo.Count <= 0 || this.ListView.SelectedRowsInfo.Count > 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择一条分录再进行联查！", "003192000009325", SubSystemType.FIN), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            // Loads the full bill by the selected row's primary key; a missing bill returns
            // without a message.
            DynamicObject bill = BusinessDataServiceHelper.LoadSingle(this.Context, this.ListView.SelectedRowsInfo[0].PrimaryKeyValue, this.View.BillBusinessInfo.GetDynamicObjectType());
            if (ObjectUtils.IsNullOrEmpty(bill))
            {
                return;
            }

            // 按类型查看
            switch (type)
            {
                // 已勾对查询
                case 1:
                    SCReceiveSettleCommonFun.OpenBlendRecord(this.Context, bill, this.View);
                    break;
                // 查看票据
                case 2:
                    SCReceiveSettleCommonFun.OpenUseBillList(this.Context, bill, this.View);
                    break;
                // Any other type code does nothing, though the bill has already been loaded.
                default:
                    break;
            }
        }

        public override void OnShowConvertOpForm(ShowConvertOpFormEventArgs e)
        {
            base.OnShowConvertOpForm(e);
            // 立即收款
            if (e.ConvertOperation == FormOperationEnum.ImmediateReceive)
            {
                // Only ImmediateReceive with at least one candidate target is reordered.
                if (e.BillList == null || e.BillList.Count < 1)
                {
                    return;
                }

                // 筛选【AR_RECEIVEBILL】
                List<ConvertBillElement> listConData = new List<ConvertBillElement>();
                // Find returns only the first AR_RECEIVEBILL element; any further ones keep their
                // place among the rest.
                var conData = e.BillList.Find(f => StringUtils.EqualsIgnoreCase(f.FormID, "AR_RECEIVEBILL"));
                // With no AR_RECEIVEBILL target, Bills is left unassigned.
                if (conData != null)
                {
                    listConData.Add(conData);
                    // Removing it before copying the rest keeps it from appearing twice; e.g. [A,
                    // AR_RECEIVEBILL, B] gives Bills = [AR_RECEIVEBILL, A, B].
                    e.BillList.Remove(conData);
                    if (e.BillList == null || e.BillList.Count == 0)
                    {
                        // When it was the only target, Bills holds just that element.
                        e.Bills = listConData;
                        return;
                    }

                    foreach (var item in e.BillList)
                    {
                        listConData.Add(item);
                    }
                    e.Bills = listConData;
                }
            }
        }

        public override void PrepareFilterParameter(FilterArgs e)
        {
            base.PrepareFilterParameter(e);

            // Any open parameter other than a ListOpenParameter leaves the filter unchanged.
            if (!(this.View.OpenParameter is ListOpenParameter))
            {
                return;
            }

            ListOpenParameter oParam = (ListOpenParameter)this.View.OpenParameter;
            if (oParam == null)
            {
                return;
            }

            string field = "FRECEIVESETTLEBILLENTRY_FENTRYID";

            string strValue = string.Empty;
            object primaryKeys = oParam.GetCustomParameter("BillPrimaryKeys");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryKeys))
            {
                strValue = primaryKeys.ToString();
            }

            if (!string.IsNullOrWhiteSpace(strValue))
            {
                long parsedId;
                // Trims each comma-separated token and drops non-numeric ones before the IN
                // condition is ANDed on; e.g. " 5, x,6" adds " FRECEIVESETTLEBILLENTRY_FENTRYID in
                // ( 5,6 )".
                strValue = string.Join(",", strValue.Split(',').Select(s => s.Trim()).Where(s => long.TryParse(s, out parsedId)));
            }

            if (!string.IsNullOrWhiteSpace(strValue))
            {
                e.FilterString = StringUtils.JoinFilterString(e.FilterString, string.Format(" {0} in ( {1} )", field, strValue), "AND");
            }
        }
    }
}
