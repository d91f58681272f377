/*
 * Drives the credit bill edit form on top of FundsDownBaseEdit. It checks the SC feature on open
 * and fills a default scan point from the funds organization. It shows or hides imaging controls
 * after view updates and data binding, based on the FUseImageSystem system parameter. Toolbar
 * clicks lead to interest accrual, an interest query, or a year-rate dialog whose callback saves
 * the bill. The grant and repayment plan entries follow the loan amount, new rows get the
 * uncovered remainder, and Save is cancelled unless both plan totals equal the loan amount;
 * SumEntryAmount does the summing for both of these.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.K3.FIN.SC.ServiceHelper;
using Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.Core.Permission;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Credit
{
    [Description("信贷单表单插件插件")]
    public class CreditEdit : FundsDownBaseEdit
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Runs after the base preparation and before the form opens; FeatureVerifier decides
            // what happens when the SC feature is unavailable for this context.
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);

            // 设置默认的扫描点
            var fundsOrgId = this.Model.GetBaseDataID("FFundsOrgID", 0);
            // This runs after base.AfterCreateNewData, so the organization read from FFundsOrgID
            // is whatever value the base and the defaults left there; that org picks the default
            // scan point.
            var defaultScanPointId = CommonServiceHelper.GeiDefaultScanPointByOrg(this.Context, fundsOrgId);
            this.Model.SetValue("FScanPoint", defaultScanPointId);
        }

        public override void AfterUpdateViewState(EventArgs e)
        {
            base.AfterUpdateViewState(e);
            // 只根据系统参数中“是否启用影像系统”来显示或隐藏扫描影像控件
            HideScanControl();
        }

        /// <summary>
        /// 根据系统参数隐藏扫描影象控件
        /// </summary>
        private void HideScanControl()
        {
            // 根据系统参数中“是否启用影像系统”来显示或隐藏扫描影像控件
            object val = SystemParameterServiceHelper.GetParamter(this.Context, 0, 0,
                "ASC_SysParameter", "FUseImageSystem");
            // A missing parameter, or one whose text equals False ignoring case, means imaging is
            // off: three toolbar items and the scan point field are hidden. Any other value keeps
            // them and makes the scan point mandatory.
            if (val == null || StringUtils.EqualsIgnoreCase(val.ToString(), false.ToString()))
            {
                this.View.GetMainBarItem("tbViewImage").Visible = false;
                this.View.GetMainBarItem("tbBtnCover").Visible = false;
                this.View.GetMainBarItem("tbBtnCoverView").Visible = false;

                this.View.GetControl("FScanPoint").Visible = false;
            }
            else
            {
                this.View.GetControl("FScanPoint").SetCustomPropertyValue("MustInput", true);
            }
        }

        protected override void ActionAfterCreateNewData()
        {
            // In a single-organization context the funds org control is locked and hidden with
            // fixed appearance codes, and the base action is skipped entirely; multi-org contexts
            // defer to the base.
            if (!this.Context.IsMultiOrg)
            {
                //  单组织
                var fundsOrgCtrl = this.View.GetControl("FFundsOrgID");
                fundsOrgCtrl.ControlAppearance.Locked = 11;
                fundsOrgCtrl.ControlAppearance.Visible = 253;
                return;
            }
            base.ActionAfterCreateNewData();
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // The copy replay runs before the imaging toggle, and it only does anything when the
            // bill was created by copying.
            this.RaiseChangeDataAfterCopyData();
            // 只根据系统参数中“是否启用影像系统”来显示或隐藏扫描影像控件
            this.HideScanControl();
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            // Keys are upper-cased before matching. Keys not listed get only the base handling.
            switch (e.BarItemKey.ToUpper())
            {
                case "TBACCRUINTER":
                    this.AccruedInterest();
                    break;
                case "TBQUERYINTEREST":
                    this.QueryInterestBill();
                    break;
                case "TBCHANGEYEARRATE":
                    this.ChangeYearRate();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 修改年利率。
        /// </summary>
        private void ChangeYearRate()
        {
            var rateType = this.View.Model.GetValue("FRATETYPE");
            // Rate type 1 is refused with a warning; any other value proceeds. A null value also
            // proceeds, because Convert.ToInt32(null) gives 0.
            if (Convert.ToInt32(rateType) == 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("只支持修改协议利率。", "0031140000018664", SubSystemType.FI));
                return;
            }

            DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
            showParameter.FormId = "SC_YearRateInput";
            showParameter.SyncCallBackAction = true;

            showParameter.ParentPageId = this.View.PageId;
            showParameter.PageId = Guid.NewGuid().ToString();

            showParameter.OpenStyle.ShowType = ShowType.Floating;

            // The dialog floats as a child of this page under a fresh page id, and its result
            // arrives in CallbackFromYearRateInput.
            this.View.ShowForm(showParameter, new Action<FormResult>(this.CallbackFromYearRateInput));
        }

        protected void CallbackFromYearRateInput(FormResult result)
        {
            // Only a positive rate is written, refreshed and saved at once. Zero, a negative value
            // or a null return leaves the bill unchanged, since Convert.ToDecimal(null) gives 0.
            Decimal rate = Convert.ToDecimal(result.ReturnData);
            if (rate > 0)
            {
                this.View.Model.SetValue("FRate", rate);
                this.View.UpdateView("FRate");

                this.View.Model.Save();
            }
        }

        /// <summary>
        /// 查询借款利息
        /// </summary>
        private void QueryInterestBill()
        {
            // Nothing happens while the bill is in add-new status. Otherwise the stored bill is
            // reloaded by primary key, so the query sees saved data rather than unsaved edits.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
                return;
            var billId = this.View.Model.GetPKValue();  
            var dataObj = BusinessDataServiceHelper.LoadSingle(this.Context, billId,this.View.BusinessInfo.GetDynamicObjectType());
            CreditCommonFun.QueryInterestBill(dataObj, this.View, this.Context);
        }

        /// <summary>
        /// 利息计提
        /// </summary>
        private void AccruedInterest()
        {
            // 付款申请单里 "计算利息" 权限点
            const string FIN_ACCRUEDINTEREST = "58363d2d39360f";

            // 权限校验
            BusinessObject targetObject = new BusinessObject();
            targetObject.Id = "SC_Credit";
            targetObject.SubSystemId = this.View.OpenParameter.SubSystemId;
            targetObject.PermissionControl = 1;
            // The function permission is checked on SC_Credit; a failed check returns without any
            // message.
            PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(this.Context, targetObject, FIN_ACCRUEDINTEREST);
            if (!result.Passed)
            {
                return;
            }
            var billObj = this.View.Model.DataObject;
            // In view status the bill is reloaded from storage; in other statuses the in-memory
            // model, including unsaved edits, supplies the interest entries and start date.
            if (this.View.OpenParameter.Status == OperationStatus.VIEW)
            {
                billObj = BusinessDataServiceHelper.LoadSingle(this.Context,
                        this.View.Model.GetPKValue(),this.View.BusinessInfo.GetDynamicObjectType());
            }
            var parameter = new Dictionary<string, string>();
            var interestBillEntities = billObj["CreditInterestEntry"] as DynamicObjectCollection;
            if (interestBillEntities != null && interestBillEntities.Count() > 0)
            {
                // Only interest rows with a non-blank FINTERESTNO count, and the one with the
                // latest FENDDATE supplies FLastEndDate. For example, numbered rows ending on day
                // 10 and day 20 give day 20.
                var interestBill = interestBillEntities.Where(o => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(o["FINTERESTNO"]))).OrderByDescending(a => Convert.ToDateTime(a["FENDDATE"])).FirstOrDefault();
                if (interestBill != null)
                {
                    parameter.Add("FLastEndDate", Convert.ToString(interestBill["FENDDATE"]));
                }
                else
                {
                    // With no numbered interest row, FLastEndDate falls back to the day before
                    // FStartDate: a start on day 10 passes day 9. A null start date passes no
                    // FLastEndDate at all.
                    var creditDate = billObj["FStartDate"];
                    if (creditDate != null)
                    {
                        parameter.Add("FLastEndDate", Convert.ToDateTime(creditDate).AddDays(-1).ToString());
                    }
                }
            }
            else
            {
                // Same fallback as above, for a bill with no interest entries at all.
                var creditDate = billObj["FStartDate"];
                if (creditDate != null)
                {
                    parameter.Add("FLastEndDate", Convert.ToDateTime(creditDate).AddDays(-1).ToString());
                }
            }
            // CreditFID is added in every path, after any FLastEndDate, and both values reach
            // SC_AccruedInterest through the parameter dictionary.
            parameter.Add("CreditFID", Convert.ToString(this.View.Model.GetPKValue()));

            BaseFunction.OpenDynamicForm(this.Context, this.View, "SC_AccruedInterest", parameter);
        }

        #region F7过滤
        /// <summary>
        /// F7下拉框过滤
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            if (e.FieldKey == "FAssureOrgId")
            {
                // 担保人，带出行政组织。
                ListShowParameter formParam = new ListShowParameter();
                formParam.FormId = "ORG_OrganizationsForSelect";
                formParam.PageId = System.Guid.NewGuid().ToString();
                formParam.ParentPageId = this.View.PageId;
                formParam.MultiSelect = false;
                formParam.IsIsolationOrg = false;
                formParam.IsLookUp = true;
                formParam.IsShowApproved = true;
                formParam.IsShowUsed = true;
                formParam.ListType = 2;
                // Cancelling suppresses the default lookup for FAssureOrgId and opens the
                // organization selection list instead. That list is single-select, not isolated by
                // organization, and shows approved and in-use records.
                e.Cancel = true;
                this.View.ShowForm(formParam, result =>
                {
                    if (result.ReturnData != null)
                    {
                        var selectedRowCollection = (ListSelectedRowCollection)result.ReturnData;
                        foreach (var row in selectedRowCollection)
                        {
                            // Each selected row writes its Name into FAssureOrgId, so if several
                            // rows came back the last one would win.
                            if (row.Selected)
                            {
                                var orgNumber = row.Name;
                                this.View.Model.SetValue("FAssureOrgId", orgNumber);
                            }
                        }
                    }
                });
            }
        }
        #endregion

        /// <summary>
        /// 数据改动事件
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);

            switch (e.Field.Key)
            {
                case "FLoanAmount":
                    // Header values are copied into a plan entry only while that entry has exactly
                    // one row; with zero or several rows nothing is copied. For example, a loan
                    // amount of 1000 with one grant row and one repay row sets both plan amounts
                    // to 1000.
                    if (this.Model.GetEntryRowCount("FCreditGrantEntry") == 1)
                    {
                        this.Model.SetValue("FPlanGrantAmount", this.Model.GetValue("FLoanAmount"));
                    }
                    if (this.Model.GetEntryRowCount("FCreditRepayEntry") == 1)
                    {
                        this.Model.SetValue("FPlanPclAmount", this.Model.GetValue("FLoanAmount"));
                    }
                    break;
                case "FStartDate":
                    if (this.Model.GetEntryRowCount("FCreditGrantEntry") == 1)
                    {
                        this.Model.SetValue("FPlanGrantDate", this.Model.GetValue("FStartDate"));
                    }
                    break;
                case "FDueDate":
                    if (this.Model.GetEntryRowCount("FCreditRepayEntry") == 1)
                    {
                        this.Model.SetValue("FPlanRepayDate", this.Model.GetValue("FDueDate"));
                    }
                    break;
            }
        }

        /// <summary>
        /// 新增表体行事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewEntryRow(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // A new grant or repay row is prefilled with the part of the loan not covered by the
            // other rows. For example, a loan of 1000 with rows of 300 and 500 gives the new row
            // 200. When the other rows already reach 1000 or more, the new row is left as is.
            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FCreditGrantEntry")
                || StringUtils.EqualsIgnoreCase(e.Entity.Key, "FCreditRepayEntry"))
            {
                var creditAmount = Convert.ToDecimal(this.Model.GetValue("FLoanAmount"));
                string targetField = (e.Entity.Key == "FCreditGrantEntry") ? "FPlanGrantAmount" : "FPlanPclAmount";
                var totalAmount = SumEntryAmount(e.Entity.Key, targetField, false);
                if (totalAmount < creditAmount)
                {
                    var rowIndex = this.Model.GetEntryCurrentRowIndex(e.Entity.Key);
                    this.Model.SetValue(targetField, creditAmount - totalAmount, rowIndex);
                    this.View.UpdateView(targetField, rowIndex);
                }
            }
        }

        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            // On Save each plan total must equal the loan amount exactly. Both messages are
            // collected into one error and the save is cancelled; for example, 1000 against grants
            // totalling 900 stops the save.
            if (e.Operation.FormOperation.Operation == "Save")
            {
                StringBuilder promptStr = new StringBuilder();
                var creditAmount = Convert.ToDecimal(this.Model.GetValue("FLoanAmount"));
                if (creditAmount != SumEntryAmount("FCreditGrantEntry", "FPlanGrantAmount"))
                {
                    promptStr.AppendLine(ResManager.LoadKDString("发放信息中的计划发放金额合计值应等于借款金额！", "003851000011895", SubSystemType.FI));
                }
                if (creditAmount != SumEntryAmount("FCreditRepayEntry", "FPlanPclAmount"))
                {
                    promptStr.AppendLine(ResManager.LoadKDString("还款信息中的计划还本金额合计值应等于借款金额！", "003851000012412", SubSystemType.FI));
                }
                if (promptStr.Length > 0)
                {
                    this.View.ShowErrMessage(promptStr.ToString());                    
                    e.Cancel = true;
                }                
            }
        }

        /// <summary>
        /// 复制后触发数据改变事件
        /// </summary>
        private void RaiseChangeDataAfterCopyData()
        {
            // Only for bills created by copy, the data-changed rules for FStartDate and FRATETYPE
            // are raised again against the copied data so that values depending on them are
            // recomputed.
            if (this.View.OpenParameter.CreateFrom != CreateFrom.Copy)
                return;
            var copyFields = new string[] { "FStartDate", "FRATETYPE" };
            foreach (var fieldKey in copyFields)
            {
                this.View.RuleContainer.RaiseDataChanged(fieldKey, this.View.Model.DataObject, new BOSActionExecuteContext(this.View));
            }
        }

        /// <summary>
        /// 合计表体中的金额
        /// </summary>
        /// <param name="entryKey">表体标识</param>
        /// <param name="amountKey">金额字段</param>
        /// <param name="isIncludeCurrentRow">是否包含当前行</param>
        /// <returns></returns>
        private decimal SumEntryAmount(string entryKey, string amountKey, bool isIncludeCurrentRow = true)
        {
            // Sums amountKey over every row of the entry; when isIncludeCurrentRow is false the
            // current row's value is then subtracted. For example, rows of 300, 500 and 200 with
            // the current row at 200 give 1000, or 800 excluding it. An empty entry that includes
            // the current row gives 0.
            decimal total = 0;
            var count = this.Model.GetEntryRowCount(entryKey);
            for (int i = 0; i < count; i++)
            {
                total += Convert.ToDecimal(this.Model.GetValue(amountKey, i));
            }
            if (isIncludeCurrentRow) return total;

            var rowIndex = this.Model.GetEntryCurrentRowIndex(entryKey);
            total -= Convert.ToDecimal(this.Model.GetValue(amountKey, rowIndex));
            return total;
        }
    }
}
