/*
 * Narrows lookup lists on the transfer repayment bill and keeps the settlement type consistent
 * with the business type. BeforeF7Select builds a filter for the field being looked up from the
 * business type, funds org, pay org, row receive org and chosen banks, then ANDs it onto the
 * list's existing filter. DataChanged clears the settlement type whenever the business type
 * changes.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Core;
using System;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsTransfer
{
    /// <summary>
    /// 调拨还款单表单
    /// </summary>
    [Description("调拨还款单维护插件")]
    public class TransferRepayEdit : ScBillEditBase
    {

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            String filter = string.Empty;
            // Each case only sets filter; for any other field, filter stays empty before the final
            // join.
            switch (e.FieldKey)
            {
                case "FINNERACCOUNTID":
                    // For the inner account, FORGSETGROUP is 1 when BUSINESSTYPE matches the fixed
                    // id (case-insensitive) and 2 otherwise. The account must also belong to the
                    // header funds org and map to the header pay org.
                    filter = StringUtils.JoinFilterString(filter, string.Format(" FORGSETGROUP={0} and FCreateOrgId={1} and FMAPPINGORGID = {2} ",
                        //内部账户的查账组织引用的是收方组织,因调拨单的出方(付方),且收方则相反
                        StringUtils.EqualsIgnoreCase("552b12170c0fac", Model.DataObject["BUSINESSTYPE"].ToString()) ? 1 : 2,
                        this.Model.GetBaseDataID("FFundsOrgID"),
                        this.Model.GetBaseDataID("FPayOrgID")), "AND");
                    break;
                case "FOPPINNERACCTID":
                    // The opposite inner account uses the same group and funds-org test. Its
                    // mapping org comes from the current entry row's receive org, and the account
                    // already chosen in FINNERACCOUNTID is excluded by FID.
                    filter = StringUtils.JoinFilterString(StringUtils.JoinFilterString(filter, string.Format(" FORGSETGROUP={0} and FCreateOrgId={1} and FMAPPINGORGID = {2} ",
                          StringUtils.EqualsIgnoreCase("552b12170c0fac", Model.DataObject["BUSINESSTYPE"].ToString()) ? 1 : 2,
                        this.Model.GetBaseDataID("FFundsOrgID"),
                        this.Model.GetBaseDataID("FReceiveOrgId", e.Row) //分录组织
                        ), "AND"), string.Format(" FID!={0} ",
                        //内部账户中的查账组织多重引用,对付方科目表进行过滤,剔除选择的内部账户科目
                        this.Model.GetBaseDataID("FINNERACCOUNTID")), "AND");
                    break;
                case "FSETTLETYPEID":
                    // One business type allows FTYPE '1' or '2'; every other business type allows
                    // only FTYPE '4'.
                    filter = string.Format(" FTYPE {0}", StringUtils.EqualsIgnoreCase("546d4a78d26794",
                       Model.DataObject["BUSINESSTYPE"].ToString()) ? "IN ( '1','2' ) " : string.Format("= '{0}'", 4));
                    break;
                case "FBankAcctID":
                    var fieldValue = this.Model.GetBaseDataID("FBankID");
                    // Bank accounts are limited to the selected bank only when one is chosen (id >
                    // 0).
                    if (fieldValue > 0) filter = StringUtils.JoinFilterString(filter, string.Format("FBANKID = {0}", fieldValue), "AND");
                    break;
                case "FOPPBANKACCTID":
                    fieldValue = this.Model.GetBaseDataID("FOPPBANKID");
                    if (fieldValue > 0) filter = StringUtils.JoinFilterString(filter, string.Format("FBANKID = {0}", fieldValue), "AND");
                    break;
                default:
                    break;
            }
            //单据列表/转单来源单列表
            e.ListFilterParameter.Filter = StringUtils.JoinFilterString(filter, e.ListFilterParameter.Filter,"AND");
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            switch (e.Field.Key)
            {
                case "FBUSINESSTYPE":
                    // The allowed settlement types in BeforeF7Select depend on the business type,
                    // so the old choice is cleared and UpdateView redraws the emptied field.
                    Model.SetValue("FSettleTypeID", null);
                    View.UpdateView("FSettleTypeID");
                    break;
                case "FDate":
                    
                    break;
            }
        }
    }
}
