/*
 * Bill and list plug-ins for borrowing-interest bills check the SC feature before opening and
 * answer a toolbar item that opens the source credit bill. The bill plug-in reloads the current
 * bill by primary key. The list plug-in first requires exactly one selected row and reloads that
 * row. Both pass the loaded object to BorrowInterestCommonFun.OpenCreditBill, which checks view
 * permission on the funds organization, finds the credit bill's FID by its bill number and opens
 * it read-only in a new main tab. The list also narrows its filter when opened with a CreditBillNo
 * parameter, and the bill sets the exchange-rate precision after binding.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.BorrowInterest
{
    #region 借款利息单插件

    /// <summary>
    /// 借款利息单表单插件
    /// </summary>
    [Description("借款利息单表单插件")]
    public class BorrowInterestBillEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 打开表单前，执行操作
        /// </summary>
        /// <param name="e">事件</param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Base open handling runs first, then the SC feature is checked for the caller's
            // context.
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            // Runs after binding so the exchange type read from the model is the loaded bill's
            // value.
            this.SetExchageScale();
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            // Reloads the bill from storage by its primary key rather than passing the in-memory
            // model, so the credit lookup uses saved values; OpenCreditBill returns silently if
            // the loaded object is null.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, BorrowInterestCommonFun.TBQueryCredit))
            {
                BorrowInterestCommonFun.OpenCreditBill(this.Context, View, BusinessDataServiceHelper
                    .LoadSingle(this.Context, this.View.Model.GetPKValue(), View.BillBusinessInfo.GetDynamicObjectType()));
            }
        }

        /// <summary>
        /// 设置利息期间对应的摘要文本
        /// </summary>
        private void SetDescriptionValue()
        {
            // The interest-period text is placed at {0} of the localized pattern; a null period
            // gives empty brackets.
            string interestExtent = this.View.Model.DataObject.GetValue<string>(BorrowInterestCommonFun.FInterestExtent_Key);
            string description = string.Format(ResManager.LoadKDString("[{0}]期间的利息", "0031140000023830", SubSystemType.FIN), interestExtent);
            this.View.Model.SetValue(BorrowInterestCommonFun.FRemarks_Key, description);
            // Only the remarks field is redrawn, so the new text shows without refreshing the
            // whole form.
            this.View.UpdateView(BorrowInterestCommonFun.FRemarks_Key);
        }
        /// <summary>
        /// 设置相关字段的精度
        /// </summary>
        /// <remarks>新表单使用</remarks>
        private void SetExchageScale()
        {
            //设置汇率类型的精度
            var exchangeTypeId = this.View.Model.GetBaseDataID("FEXCHANGETYPE");
            // The decimal places come from the exchange-rate type chosen on the bill, so changing
            // the type needs this method to run again.
            var digits = CommonServiceHelper.GetExchangeRateTypeDecimal(this.Context, exchangeTypeId);
            // Row 0 is used because the rate is a header field with a single editor.
            var rateField = (DecimalFieldAppearance)(this.View.GetFieldEditor<FieldEditor>("FEXCHANGERATE", 0).ControlAppearance);
            // The style manager takes the scale as a short, so the decimal count is narrowed here.
            this.View.StyleManager.SetScale(rateField, (short)digits);

            //重新绘制表单样式
            View.UpdateView("FEXCHANGERATE");
        }
    }
    #endregion

    #region 借款利息单列表插件
    /// <summary>
    /// 借款利息单列表插件
    /// </summary>
    [Description("借款利息单列表插件")]
    public class BorrowInterestBillListEdit : AbstractListPlugIn
    {
        /// <summary>
        /// 打开表单前，执行操作
        /// </summary>
        /// <param name="e">事件</param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // The list view gets the same SC feature check as the bill form.
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, BorrowInterestCommonFun.TBQueryCredit))
            {
                // Selection is validated inside QueryCredit, which warns and stops unless exactly
                // one row is selected.
                this.QueryCredit();
            }
        }

        /// <summary>
        /// 准备过滤条件
        /// </summary>
        /// <remarks>解决联查信贷单的校验换算不通过</remarks>
        /// <param name="e">过滤参数</param>
        public override void PrepareFilterParameter(Kingdee.BOS.Core.List.PlugIn.Args.FilterArgs e)
        {
            // Base filtering runs first; extra conditions are only added when the list was opened
            // with list parameters.
            base.PrepareFilterParameter(e);

            if (!(this.View.OpenParameter is ListOpenParameter))
            {
                return;
            }

            // The type test above already ensures this cast succeeds; the null check is a second
            // guard.
            ListOpenParameter listparam = this.View.OpenParameter as ListOpenParameter;
            if (listparam == null)
            {
                return;
            }
            // CreditBillNo is placed verbatim inside an IN clause, so the caller must pass it
            // already formatted as a SQL value list, for example 'A01','A02'.
            object creditnos = listparam.GetCustomParameter("CreditBillNo");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(creditnos))
            {
                // The credit-number condition is joined to whatever filter the base and user
                // already set.
                e.FilterString = StringUtils.JoinFilterString(e.FilterString, $"FCREDITBILLNO IN ({creditnos})");
            }
        }

        /// <summary>
        /// 查询借款利率单
        /// </summary>
        private void QueryCredit()
        {
            // IsValidSelectedRow shows its own warning, so returning here needs no further
            // message.
            if (!this.IsValidSelectedRow())
            {
                return;
            }

            // The single selected row's primary key loads the full bill object, which
            // OpenCreditBill reads fields from.
            BorrowInterestCommonFun.OpenCreditBill(this.Context, View, BusinessDataServiceHelper
                .LoadSingle(this.Context, this.ListView.SelectedRowsInfo[0].PrimaryKeyValue, this.View.BillBusinessInfo.GetDynamicObjectType()));
        }

        /// <summary>
        /// 校验是否选择一条数据
        /// </summary>
        /// <returns>true：选择了一条数据；false：未选择或选择了多条数据</returns>
        private bool IsValidSelectedRow()
        {
            // 先校验选择的数据是否正确的选择
            if (this.ListView.SelectedRowsInfo == null || this.ListView.SelectedRowsInfo.Count <= 0 ||
                this.ListView.SelectedRowsInfo.Count > 1)
            {
                // One message covers both no selection and more than one selection.
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择一条数据再进行联查！", "003193000004528",
                    SubSystemType.FIN));
                return false;
            }

            return true;
        }
    }
    #endregion

    /// <summary>
    /// 借款利息公共方法
    /// </summary>
    public class BorrowInterestCommonFun
    {
        /// <summary>
        /// Toolbar key shared by the bill and list plug-ins; both compare it case-insensitively.
        /// </summary>
        internal const string TBQueryCredit = "tbQueryCredit";
        internal const string FInterestExtent_Key = "FInterestExtent";
        internal const string FRemarks_Key = "FREMARKS";

        /// <summary>
        /// The _Id suffix reads the stored numeric ID of the funds organization rather than its
        /// base-data object.
        /// </summary>
        private const string FundOrgID_ID = "FFundsOrgID_Id";
        private const string FCreditBillNo_Proper = "FCREDITBILLNO";

        /// <summary>
        /// 打开借款利率单
        /// </summary>
        /// <param name="ctx">当前上下文</param>
        /// <param name="View">当前单据视图</param>
        /// <param name="interestBill">当前单据的动态对象</param>
        public static void OpenCreditBill(Context ctx, IDynamicFormView View, DynamicObject interestBill)
        {
            // Null inputs return without any message to the user.
            if (ctx == null || View == null || interestBill == null)
            {
                return;
            }

            // A missing organization value converts to 0, which then goes to the permission check.
            var fundOrgID = Convert.ToInt64(interestBill[FundOrgID_ID]);
            // Permission is checked for viewing the credit form under the current view's subsystem
            // and the bill's funds organization; without it the user is warned and nothing opens.
            if (!AccessServiceHelper.PermissionAuthExView(ctx, View.OpenParameter.SubSystemId, "SC_Credit", fundOrgID))
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("没有查看单据的权限！", "003193000004516", SubSystemType.FIN));
                return;
            }

            // Convert.ToString turns a null value into an empty string, which the next check
            // catches.
            var creditNo = Convert.ToString(interestBill[FCreditBillNo_Proper]);
            if (string.IsNullOrWhiteSpace(creditNo))
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("没有来源的信贷单！", "0031140000023831", SubSystemType.FIN));
                return;
            }

            // Single quotes are doubled so the number stays one SQL literal, for example AB'1
            // becomes AB''1.
            var creditLst = Kingdee.K3.FIN.Business.PlugIn.BaseFunction.GetBasePerpty(ctx, "SC_Credit", "FID", string.Format("FBillNo='{0}'", creditNo.Replace("'", "''")));
            // A bill number that matches no credit bill gets the same warning as a missing number.
            if (creditLst == null || creditLst.Count < 1)
            {
                View.ShowWarnningMessage(ResManager.LoadKDString("没有来源的信贷单！", "0031140000023831", SubSystemType.FIN));
                return;
            }

            var para = new Kingdee.BOS.Core.Bill.BillShowParameter();
            para.FormId = "SC_Credit";
            para.Status = BOS.Core.Metadata.OperationStatus.VIEW;
            para.OpenStyle.ShowType = BOS.Core.DynamicForm.ShowType.MainNewTabPage;
            // If several credit bills share the number, the first returned FID is opened.
            para.PKey = Convert.ToString(creditLst[0]["FID"]);
            View.ShowForm(para);
        }
    }
}
