/*
 * Extends the payment settlement bill list with a feature check on open, an entry-ID filter taken
 * from the "BillPrimaryKeys" open parameter, and two drill-down buttons. tbQueryBill and
 * tbQueryBlend are handled in AfterBarItemClick. Each requires exactly one selected row, checks
 * the view permission for the bill's funds organization, reads the bill's PAYSETTLEBILLENTRY rows
 * and opens a floating CN_BILLPAYABLE or CN_BLENDDATA list with the collected IDs as custom
 * parameters. tbQueryReceiptBill is handled in BarItemClick and passed to
 * BaseFunction.ShowReceiptBill.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using Kingdee.BOS;
using System.ComponentModel;
using Kingdee.BOS.Core;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.BOS.VerificationHelper.Verifiers;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.PaySettleBill
{
    /// <summary>
    /// 付款结算单列表插件
    /// </summary>
    [Description("付款结算单列表插件")]
    public class PaySettleBillList : AbstractListPlugIn
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Checks the SC feature for the current context before the list is shown.
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        public override void PrepareFilterParameter(FilterArgs e)
        {
            base.PrepareFilterParameter(e);

            // Filtering applies only when the list was opened with a ListOpenParameter; any other
            // open parameter leaves the filter unchanged.
            if (!(this.View.OpenParameter is ListOpenParameter))
            {
                return;
            }

            ListOpenParameter oParam = (ListOpenParameter)this.View.OpenParameter;
            if (oParam == null)
            {
                return;
            }

            string field = "FPAYSETTLEBILLENTRY_FENTRYID";

            string strValue = string.Empty;
            // The custom parameter holds comma-separated entry IDs; when it is absent or blank,
            // strValue stays empty and no condition is added.
            object primaryKeys = oParam.GetCustomParameter("BillPrimaryKeys");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(primaryKeys))
            {
                strValue = primaryKeys.ToString();
            }

            if (!string.IsNullOrWhiteSpace(strValue))
            {
                long parsedId;
                // Keeps only trimmed tokens that parse as long, so only numeric IDs reach the
                // filter text; e.g. "12, abc ,34" becomes "12,34".
                strValue = string.Join(",", strValue.Split(',').Select(s => s.Trim()).Where(s => long.TryParse(s, out parsedId)));
            }

            if (!string.IsNullOrWhiteSpace(strValue))
            {
                // ANDs the condition onto any existing filter, e.g. " FPAYSETTLEBILLENTRY_FENTRYID
                // in ( 12,34 )"; if every token was rejected, strValue is empty and no ID
                // condition is added.
                e.FilterString = StringUtils.JoinFilterString(e.FilterString, string.Format(" {0} in ( {1} )", field, strValue), "AND");
            }
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);

            // Keys are compared case-insensitively and checked independently, so a click matching
            // neither does nothing here.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryBill"))
            {
                this.OpenUsedBillList();
            }

            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryBlend"))
            {
                this.OpenBlendRecordDetails();
            }
        }

        /// <summary>
        /// 打开查看票据界面
        /// </summary>
        protected void OpenUsedBillList()
        {
            // Requires exactly one selected row; zero or several rows show the advisory warning
            // and stop.
            if (this.ListView.SelectedRowsInfo == null || this.ListView.SelectedRowsInfo.Count <= 0 || this.ListView.SelectedRowsInfo.Count > 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择一条分录再进行联查！", "0031140000023847", SubSystemType.FIN), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            string[] pksValue = this.ListView.SelectedRowsInfo.GetPrimaryKeyValues();
            // The first primary key of the selected row is the bill ID used to look up its funds
            // organization by Fid.
            long id = Convert.ToInt64(pksValue[0]);
            string strFilter = string.Format("Fid = {0}", id);
            DynamicObject fundsOrgRow = BaseFunction.GetBasePerpty(this.Context, this.ListView.BillBusinessInfo.GetForm().Id, "FFUNDSORGID", strFilter).FirstOrDefault();
            long fundsOrgId = Convert.ToInt64(fundsOrgRow["FFUNDSORGID"]);

            // Permission is checked on CN_BILLPAYABLE for that funds organization under the
            // current subsystem; without it the list is not opened.
            if (!AccessServiceHelper.PermissionAuthExView(this.Context, this.View.OpenParameter.SubSystemId, "CN_BILLPAYABLE", fundsOrgId))
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("没有查看票据的权限！", "0031140000023841", SubSystemType.FIN), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            // Loads the whole bill so its entry rows can be read; a missing bill ends without a
            // message.
            DynamicObject bill = BusinessDataServiceHelper.LoadSingle(this.Context, this.ListView.SelectedRowsInfo[0].PrimaryKeyValue, this.View.BillBusinessInfo.GetDynamicObjectType());
            if (ObjectUtils.IsNullOrEmpty(bill))
            {
                return;
            }

            DynamicObjectCollection rowDataEntry = bill["PAYSETTLEBILLENTRY"] as DynamicObjectCollection;
            if (rowDataEntry == null || rowDataEntry.Count <= 0)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("当前单据没有使用的票据！", "0031140000023842", SubSystemType.FIN), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            string strBillIds = string.Empty;
            // Takes the Id of each entry's referenced bill, skipping null rows and rows without a
            // bill; e.g. entries pointing to bills 7 and 9 give "7,9".
            var billIds = rowDataEntry.Where(dy => dy != null && dy["FBILLID"] != null).Select(dy => Convert.ToInt64((dy["FBILLID"] as DynamicObject)["Id"]));
            // When no entry references a bill, strBillIds stays empty and the payable list still
            // opens with an empty BillPrimaryKeys value.
            if (billIds != null && billIds.Count() > 0)
            {
                strBillIds = string.Join(",", billIds);
            }

            ListShowParameter payable = new ListShowParameter();
            // A new GUID on each call gives every opened list its own page ID.
            payable.PageId = Guid.NewGuid().ToString();
            payable.FormId = "CN_BILLPAYABLE";
            payable.IsIsolationOrg = false;
            payable.OpenStyle.ShowType = ShowType.Floating;

            // Passes the IDs under BillPrimaryKeys in the same comma-separated format that
            // PrepareFilterParameter parses.
            payable.CustomParams.Add("BillPrimaryKeys", strBillIds);
            this.View.ShowForm(payable);
        }

        /// <summary>
        /// 打開勾對記錄查看界面
        /// </summary>
        public virtual void OpenBlendRecordDetails()
        {
            // Same single-row rule as OpenUsedBillList.
            if (this.ListView.SelectedRowsInfo == null || this.ListView.SelectedRowsInfo.Count <= 0 || this.ListView.SelectedRowsInfo.Count > 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择一条分录再进行联查！", "0031140000023847", SubSystemType.FIN), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            DynamicObject bill = BusinessDataServiceHelper.LoadSingle(this.Context, this.ListView.SelectedRowsInfo[0].PrimaryKeyValue, this.View.BillBusinessInfo.GetDynamicObjectType());
            if (ObjectUtils.IsNullOrEmpty(bill))
            {
                return;
            }

            // Here the funds organization is read from the loaded bill instead of a separate
            // query, so the bill is loaded before the permission check.
            long fundsOrgId = Convert.ToInt64(bill["FFUNDSORGID_id"]);
            if (!AccessServiceHelper.PermissionAuthExView(this.Context, this.View.OpenParameter.SubSystemId, "CN_BLENDDATA", fundsOrgId))
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("没有查看勾兑记录的权限！", "0031140000023839", SubSystemType.FIN), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            DynamicObjectCollection rowDataEntry = bill["PAYSETTLEBILLENTRY"] as DynamicObjectCollection;
            // A bill with no entry rows ends without a message.
            if (ObjectUtils.IsNullOrEmpty(rowDataEntry) || rowDataEntry.Count <= 0)
            {
                return;
            }

            string strBillEntryIds = string.Empty;
            // Keeps entries whose FBLEND flag is set and takes their entry ID; e.g. entries 101
            // (blended), 102 (not) and 103 (blended) give "101,103".
            var blendEntries = rowDataEntry.Where(dy => dy != null && dy["FBLEND"] != null && Convert.ToBoolean(dy["FBLEND"])).Select(dy => Convert.ToInt64(dy["ID"]));
            if (blendEntries == null || blendEntries.Count() <= 0)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("当前选中单据没有勾对！", "0031140000023848", SubSystemType.FIN), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            strBillEntryIds = string.Join(",", blendEntries);
            ListShowParameter blendQuery = new ListShowParameter();
            blendQuery.PageId = Guid.NewGuid().ToString();
            blendQuery.FormId = "CN_BLENDDATA";
            blendQuery.OpenStyle.ShowType = ShowType.Floating;

            // Sends the bill form ID and the comma-separated blended entry IDs as the blend list's
            // two custom parameters.
            blendQuery.CustomParams.Add("SRCBILLFORMID", this.View.BillBusinessInfo.GetForm().Id);
            blendQuery.CustomParams.Add("SRCENTRYID", strBillEntryIds);
            this.View.ShowForm(blendQuery);
        }

        /// <summary>
        /// The receipt-bill query is handled in BarItemClick rather than AfterBarItemClick, and its
        /// behaviour lives in BaseFunction.ShowReceiptBill.
        /// </summary>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);

            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryReceiptBill"))
            {
                BaseFunction.ShowReceiptBill(this.View);
            }
        }
    }
}
