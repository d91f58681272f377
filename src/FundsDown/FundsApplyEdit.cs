/*
 * Form plug-in for the funds request bill. It checks the "SC" feature before opening, and its
 * constructor tells the base class that FPAYORGID is the organization field. On a new bill, it
 * clears the pay and funds organizations when the pay organization's CNStartDate parameter is
 * empty. It also limits receiving-account lookups to the chosen bank.
 */
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown
{
    /// <summary>
    /// 资金请款单表单插件
    /// </summary>
    [Description("资金请款单表单插件")]
    public class FundsApplyEdit : FundsDownBaseEdit
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // 该插件只在集成专版功能的版本中使用，集团版不需要使用专版功能
            // 这里做了版本控制，保证该插件只运行在集成了专版功能的版本中
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        public FundsApplyEdit()
        {
            // Because this is set in the constructor, the base class already has the field key
            // before any form event runs.
            orgFieldKey = "FPAYORGID";
        }
        protected override void ActionAfterCreateNewData()
        {
            base.ActionAfterCreateNewData();
            long payOrgId = BillExtension.GetBaseDataID(this.Model, "FPAYORGID");
            // The parameter is read for the "CN" category and the current pay organization. A
            // zero-length value clears both organization fields, so the user must pick them again.
            string cnStartDate = CommonServiceHelper.GetParamterByCtgOrgAcct(this.Context, "CN", 0, payOrgId, "CNStartDate");
            if (cnStartDate.Length<=0)
            {
                this.Model.SetValue("FPAYORGID", null);
                this.Model.SetValue("FFundsOrgID", null);
            }
        }
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            switch (e.FieldKey)
            {
                case "FRecActID":
                    long bankId = BillExtension.GetBaseDataID(this.Model, "FBankID");
                    // With no bank chosen (id 0), the account lookup keeps its existing filter.
                    if (bankId>0)
                    {
                        e.ListFilterParameter.Filter = string.Format("FBANKID = {0}", bankId);
                    }
                    break;
            }

        }
    }
}
