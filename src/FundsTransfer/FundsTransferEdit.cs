/*
 * Drives the edit form of a funds transfer bill by handling the form's lifecycle events. On new
 * bills it resets organisations, dates and settlement type. It narrows lookup lists with SQL
 * filter strings built from the bill type and the organisations already chosen, and it cascades
 * organisation changes into inner-account and bank-account fields. Toolbar buttons check function
 * permission, then open a repayment list or one of two modal dialogs whose callbacks write
 * interest or rate results back and save the bill. Most branches read FBillTypeID_Id with
 * ToString, so it must be non-null, and IsCopyAddNew carries state from BeforeUpdateValue to the
 * next AfterCreateNewData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.FIN.SC.Common.Core.Parameter;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.K3.FIN.SC.ServiceHelper;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Permission;

using Kingdee.BOS.Orm;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.K3.FIN.Business.PlugIn;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsTransfer
{
    /// <summary>
    /// 资金调拨单维护插件
    /// </summary>
    [Description("资金调拨单维护插件")]
    public class FundsTransferEdit : ScBillEditBase
    {
        /// <summary>
        /// Permission item id checked with FuncPermissionAuth before the tbCalcInterest button
        /// opens the interest parameter dialog.
        /// </summary>
        private const string FIN_CALCINTEREST = "55518e8dbba52c";

        protected override void InitKeyValue()
        {
            base.InitKeyValue();
            // The same transfer-row entity key is also written as a literal elsewhere in this
            // class, so both must change together.
            this.entryKey = "FFUNDSTRANSFENTRY";
        }
        /// <summary>
        /// Set by BeforeUpdateValue when FFundsOrgID changes on a form opened by copy, read by the
        /// next AfterCreateNewData, and then reset to false there, so it affects only one creation.
        /// </summary>
        private bool IsCopyAddNew { get; set; }
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            // Organisation clearing applies to new bills created by default or flagged by
            // IsCopyAddNew; other copies keep the organisations of their source.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                //复制新增
                if (this.View.OpenParameter.CreateFrom == CreateFrom.Default || IsCopyAddNew)
                {
                    this.Model.SetValue("FPayOrgID", null);
                    // Each transfer row loses its receive organisation, so every row must be
                    // picked again after the pay organisation.
                    for (int i = this.Model.GetEntryRowCount(this.entryKey) - 1; i >= 0; i--)
                    {
                        this.Model.SetValue("FReceiveOrgId", null, i);
                    }
                }
            }
            // Every new data object starts with a one-day period of today. FLastEndDate is kept
            // one day before FBEGINDATE, the same rule DataChanged applies when the begin date
            // changes.
            this.Model.SetValue("FBEGINDATE", DateTime.Today);
            this.Model.SetValue("FENDDATE", DateTime.Today);
            this.Model.SetValue("FLastEndDate", DateTime.Today.AddDays(-1));

            // Copies keep the settlement type of their source. Other new bills get 4 for bill type
            // 546d4a78d26794 and 20599 for any other bill type.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW
                && this.View.OpenParameter.CreateFrom != CreateFrom.Copy)
            {
                if (StringUtils.EqualsIgnoreCase(this.Model.DataObject["FBillTypeID_Id"].ToString(), "546d4a78d26794"))
                {
                    this.Model.SetValue("FSettleTypeID", 4L);
                }
                else
                {
                    this.Model.SetValue("FSettleTypeID", 20599L);
                }
            }
            
            // Interest detail rows are dropped on every creation, copies included, so a new bill
            // carries no interest history.
            this.Model.DeleteEntryData("FFUNDSINTERESTFENTRY");
            IsCopyAddNew = false;
        }

        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            base.BeforeUpdateValue(e);
            if (e.Key == "FFundsOrgID")
            {
                // Only a change of the funds organisation arms the flag, and only on a form
                // created by copy.
                IsCopyAddNew = this.View.OpenParameter.CreateFrom == CreateFrom.Copy;
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                // The exchange rate is refreshed only for bills opened in add-new status, after
                // their data is bound.
                SetExchangeRate();
            }
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            // Before opening the repayment list, the user must hold the function permission on
            // SC_TransferRepay; otherwise a warning is shown and nothing opens.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbDetailRepayment"))
            {
                BusinessObject scBusinessObject = new BusinessObject();
                scBusinessObject.Id = "SC_TransferRepay";
                scBusinessObject.SubSystemId = this.View.OpenParameter.SubSystemId;
                scBusinessObject.PermissionControl = 1;
                PermissionAuthResult authResult = PermissionServiceHelper.FuncPermissionAuth(this.Context, scBusinessObject, "6e44119a58cb4a8e86f6c385e14a17ad");
                if (!authResult.Passed)
                {
                    this.View.ShowWarnningMessage(ResManager.LoadKDString("当前用户没有调拨还款单的查看权限！", "0031140000018662", SubSystemType.FINANCIAL), 
                        ResManager.LoadKDString("打开调拨还款单列表失败", "0031140000018663", SubSystemType.FINANCIAL));
                    return;
                }
                // The list is opened inside the container with a fresh page id, so each click
                // gives a new page.
                ListShowParameter listParam = new ListShowParameter();
                listParam.PageId = Guid.NewGuid().ToString();
                listParam.FormId = "SC_TransferRepay";
                // Organisation isolation is switched off; the inner join below is what limits the
                // list.
                listParam.IsIsolationOrg = false;
                listParam.OpenStyle.ShowType = ShowType.InContainer;
                // The inner join on FID keeps only repayment bills whose link rows in
                // T_SC_TRANSFERREPAY_LK point to this bill's primary key through FSBILLID.
                listParam.ExtJoinTables.Add(new ExtJoinTableDescription
                {
                    FieldName = "FID",
                    JoinOption = QueryBuilderParemeter.JoinOption.Inner,
                    ScourceKey = "FID",
                    TableName = string.Format("select distinct FID from T_SC_TRANSFERREPAY_LK where FSBILLID={0}", this.View.Model.GetPKValue()),
                    TableNameAs = "Tmp"
                });
                this.View.ShowForm(listParam);
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbCalcInterest"))
            {
                BusinessObject scBusinessObject = new BusinessObject();
                scBusinessObject.Id = "SC_FundsTransf";
                scBusinessObject.SubSystemId = this.View.OpenParameter.SubSystemId;
                scBusinessObject.PermissionControl = 1;
                // The same permission pattern is used here, but a failed check returns silently,
                // with no warning as the repayment button gives.
                PermissionAuthResult authResult = PermissionServiceHelper.FuncPermissionAuth(this.Context, scBusinessObject, FIN_CALCINTEREST);
                if (!authResult.Passed)
                {
                    return;
                }

                // 计息参数维护
                DynamicFormShowParameter param = new DynamicFormShowParameter();
                param.FormId = "SC_InterestCalcParams";
                param.SyncCallBackAction = true;
                param.ParentPageId = this.View.PageId;
                param.PageId = Guid.NewGuid().ToString();
                param.OpenStyle.ShowType = ShowType.Modal;
                param.CreateWebParams();
                // The dialog receives the bill number and the context. Its result comes back as a
                // dictionary to CallbackFromInterestCalcParams.
                param.CustomParams.Add("FBillNo", this.Model.GetValue("FBillNo").ToString());
                param.CustomComplexParams.Add("Context", this.Context);

                // The last interest end date is passed as a string only when the field holds a
                // value.
                var lastEndDateObj = this.Model.GetValue("FLastEndDate");
                if (lastEndDateObj != null)
                {
                    param.CustomParams.Add("FLastEndDate", lastEndDateObj.ToString());
                }

                this.View.ShowForm(param, CallbackFromInterestCalcParams);
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbChangeYearRate"))
            {
                // 启动协议利率修改界面
                var rateTypeObj = this.Model.GetValue("FRateType");
                // A blank rate type counts as 0 and is allowed. Only rate type 1 is rejected with
                // a warning, so 2, for example, opens the dialog.
                if (Convert.ToInt32(ObjectUtils.IsNullOrEmptyOrWhiteSpace(rateTypeObj) ? 0 : rateTypeObj) == 1)
                {
                    this.View.ShowWarnningMessage(ResManager.LoadKDString("只支持修改协议利率。", "0031140000018664",
                        SubSystemType.FINANCIAL), "");
                    return;
                }

                var param = new DynamicFormShowParameter();
                param.FormId = "SC_YearRateInput";// 协议利率输入窗口
                param.SyncCallBackAction = true;
                param.ParentPageId = this.View.PageId;
                param.PageId = Guid.NewGuid().ToString();
                param.OpenStyle.ShowType = ShowType.Modal;
                // The modal rate dialog returns its value to CallbackFromYearRateInput.
                this.View.ShowForm(param, CallbackFromYearRateInput);
            }
        }

        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            // After an unaudit operation, the whole view is refreshed so the form shows the bill's
            // new state.
            if (StringUtils.EqualsIgnoreCase("UnAudit", e.Operation.Operation))
            {
                // 如果是反审核操作，刷新界面
                View.Refresh();
            }
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // The bill type is read once, and every branch below compares it case-insensitively
            // against fixed ids.
            string billType = this.View.Model.DataObject["FBillTypeID_Id"].ToString();

            switch (e.FieldKey)
            {
                case "FFundsOrgID":
                    // For bill type 552b125d0c0fe0, only the function filter is joined to the
                    // incoming filter. Any other type also restricts the list to organisations
                    // that have a cash start date, through GetStartedOrgFilter.
                    if (StringUtils.EqualsIgnoreCase("552b125d0c0fe0", billType))
                    {
                        // An unknown bill type makes the helper return null, which string.Format
                        // writes as empty text, giving LIKE '%%'.
                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(string.Format(" FORGFUNCTIONS like '%{0}%' ", GetFundsOrgFuncByBillType(billType)),
                            e.ListFilterParameter.Filter, "AND");
                    }
                    else
                    {
                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(string.Format(" FORGFUNCTIONS like '%{0}%' ", GetFundsOrgFuncByBillType(billType)),
                            GetStartedOrgFilter(e.ListFilterParameter.Filter), "AND");
                    }
                    break;
                // Pay organisations must match the function code and the OrgsWithPermission
                // clause. Bill types other than 552b12170c0fac also require a cash start date.
                case "FPayOrgID":
                    if (StringUtils.EqualsIgnoreCase("552b12170c0fac", billType))
                    {
                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(StringUtils.JoinFilterString(string.Format(" FORGFUNCTIONS like '%{0}%' ", GetPayOrgFuncByBillType(billType)),
                            OrgsWithPermission(), "AND"), e.ListFilterParameter.Filter, "AND");
                    }
                    else
                    {
                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(StringUtils.JoinFilterString(string.Format(" FORGFUNCTIONS like '%{0}%' ", GetPayOrgFuncByBillType(billType)),
                            GetStartedOrgFilter(OrgsWithPermission()), "AND"), e.ListFilterParameter.Filter, "AND");
                    }
                    break;
                // Receive organisations follow the same rules as pay organisations, using their
                // own function code helper.
                case "FReceiveOrgId":
                    if (StringUtils.EqualsIgnoreCase("552b12170c0fac", billType))
                    {
                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(StringUtils.JoinFilterString(string.Format(" FORGFUNCTIONS like '%{0}%' ", GetReceiveOrgFuncByBillType(billType)),
                            OrgsWithPermission(), "AND"), e.ListFilterParameter.Filter, "AND");
                    }
                    else
                    {
                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(StringUtils.JoinFilterString(string.Format(" FORGFUNCTIONS like '%{0}%' ", GetReceiveOrgFuncByBillType(billType)),
                            GetStartedOrgFilter(OrgsWithPermission()), "AND"), e.ListFilterParameter.Filter, "AND");

                        long payOrgId = this.Model.GetBaseDataID("FPayOrgID");
                        // For bill type 546d4a78d26794, the organisation already chosen as pay
                        // organisation is also removed from the list, so one organisation cannot
                        // sit on both sides.
                        if (StringUtils.EqualsIgnoreCase("546d4a78d26794", billType))
                        {
                            e.ListFilterParameter.Filter = StringUtils.JoinFilterString(string.Format(" FORGID != {0} ", payOrgId),
                                e.ListFilterParameter.Filter, "AND");
                        }
                    }

                    break;
                // Inner accounts must be created by the funds organisation and mapped to the pay
                // organisation. FORGSETGROUP is 1 for bill type 552b12170c0fac and 2 for every
                // other type.
                case "FINNERACCOUNTID":
                    {
                        var orgID = this.Model.GetBaseDataID("FFundsOrgID");
                        var mappingOrgId = this.Model.GetBaseDataID("FPayOrgID");

                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(string.Format(" FORGSETGROUP={0} and FCreateOrgId={1} and FMAPPINGORGID = {2} ",
                            StringUtils.EqualsIgnoreCase("552b12170c0fac", billType) ? 1 : 2,
                            orgID, mappingOrgId), e.ListFilterParameter.Filter, "AND");
                        break;
                    }
                // The opposite account uses the receive organisation of the row being edited. It
                // also excludes the FID already in FINNERACCOUNTID, so both sides cannot pick the
                // same inner account.
                case "FOPPOSITEINNERACCTID":
                    {
                        var orgID = this.Model.GetBaseDataID("FFundsOrgID");
                        var mappingOrgId = this.Model.GetBaseDataID("FReceiveOrgId", e.Row);

                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(StringUtils.JoinFilterString(string.Format(" FORGSETGROUP={0} and FCreateOrgId={1} and FMAPPINGORGID = {2} ",
                            StringUtils.EqualsIgnoreCase("552b12170c0fac", billType) ? 1 : 2,
                            orgID, mappingOrgId),
                            string.Format(" FID!={0} ", this.Model.GetBaseDataID("FINNERACCOUNTID")), "AND"),

                            e.ListFilterParameter.Filter, "AND");
                        break;
                    }
                // For bill type 546d4a78d26794, the incoming filter is replaced, not joined. Other
                // types keep it and allow only FTYPE '4'.
                case "FSettleTypeID":
                    {
                        e.ListFilterParameter.Filter = StringUtils.EqualsIgnoreCase("546d4a78d26794", billType) ?
                            string.Format(@" (FTYPE='1' OR (FTYPE = '2' AND (FSETTLECATEGORY<>'19' AND FSETTLECATEGORY<>'20')) OR (FTYPE='3' AND FID<>20610)) ") :
                            StringUtils.JoinFilterString(string.Format(" FTYPE = '{0}' ", 4), e.ListFilterParameter.Filter, "AND");
                        break;
                    }
                // Receipt and payment lookups build their filters from the current pay and receive
                // organisations. Both throw a message when a required organisation is still empty.
                case "FRECBILLID":
                    e.ListFilterParameter.Filter = GetFilterBillRec(e.ListFilterParameter.Filter);
                    break;
                case "FPAYBILLID":
                    e.ListFilterParameter.Filter = GetFilterBill(e.ListFilterParameter.Filter, e.Row);
                    break;
                // Header and row bank account lookups share one filter derived from the chosen
                // settlement type.
                case "FENTRYBANKActID":
                case "FBankActID":
                    e.ListFilterParameter.Filter = GetFaccountidFilter(e.ListFilterParameter.Filter);
                    break;
                default:
                    break;
            }
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            switch (e.Field.Key)
            {
                case "FPayOrgID":
                    {
                        // Bill type decides the cascade: 546d4a78d26794 clears bank, cash and bill
                        // links; 552b125d0c0fe0 looks up a default inner account.
                        bool isRecBill = StringUtils.EqualsIgnoreCase(this.Model.DataObject["FBillTypeID_Id"].ToString(), "546d4a78d26794");
                        bool isBillPay = StringUtils.EqualsIgnoreCase(this.Model.DataObject["FBillTypeID_Id"].ToString(), "552b125d0c0fe0");
                        ///收款调拨单贷方组织改变时清空逻辑
                        if (isRecBill && e.NewValue != e.OldValue)
                        {
                            this.Model.SetValue("FBankID", null);
                            this.Model.SetValue("FCashActID", null);
                            this.Model.SetValue("FRECBILLID", null);
                            this.Model.SetValue("FPAYBILLID", null);
                            break;
                        }

                        if (isBillPay && e.NewValue != e.OldValue)
                        {
                            var fundsOrgID = this.Model.GetBaseDataID("FFundsOrgID");
                            var orgID = this.Model.GetBaseDataID("FPayOrgID");
                            // 修改借出组织、资金调出组织的时候，秒设置内部银行账户的值
                            QueryBuilderParemeter qr = new QueryBuilderParemeter()
                            {
                                FormId = "CN_INNERACCOUNT",
                                SelectItems = SelectorItemInfo.CreateItems("FID"),
                                FilterClauseWihtKey = string.Format(" FORGSETGROUP={0} and " +
                                 "FCreateOrgId={1} and FMAPPINGORGID = {2} AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FISDEFAULTINNERACCT='1' ",
                                 2,
                                 fundsOrgID, orgID)
                            };

                            // Only an audited ('C'), unforbidden ('A') account flagged as default,
                            // in group 2, qualifies. When several match, the first returned FID is
                            // taken; when none match, the field is cleared.
                            var objs = QueryServiceHelper.GetDynamicObjectCollection(this.Context, qr);
                            if (objs != null && objs.Count > 0)
                            {
                                this.Model.SetValue("FINNERACCOUNTID", Convert.ToInt64(objs[0]["FID"]));
                            }
                            else
                            {
                                this.Model.SetValue("FINNERACCOUNTID", null);
                            }

                        }
                        else
                        {
                            this.Model.SetValue("FINNERACCOUNTID", null);
                        }
                        break;
                    }
                case "FReceiveOrgId":
                    {
                        var isRecBill = StringUtils.EqualsIgnoreCase(this.Model.DataObject["FBillTypeID_Id"].ToString(), "546d4a78d26794");
                        var isBillPay = StringUtils.EqualsIgnoreCase(this.Model.DataObject["FBillTypeID_Id"].ToString(), "552b125d0c0fe0");

                        // 修改借入组织的时候，设置对方内部银行账户值
                        DynamicObjectCollection objs = null;
                        // One query serves every row. It is also limited to accounts whose use
                        // organisation is the new receive organisation, and it excludes the
                        // current inner account.
                        if (isBillPay)
                        {
                            var fundsOrgID = this.Model.GetBaseDataID("FFundsOrgID");
                            var orgID = this.Model.GetBaseDataID("FReceiveOrgId", e.Row);
                            var innerAccountId = this.Model.GetBaseDataID("FINNERACCOUNTID");

                            QueryBuilderParemeter qr = new QueryBuilderParemeter()
                            {
                                FormId = "CN_INNERACCOUNT",
                                SelectItems = SelectorItemInfo.CreateItems("FID"),
                                FilterClauseWihtKey = string.Format(" FORGSETGROUP={0} and " +
                                 "FCreateOrgId={1} and FMAPPINGORGID = {2}  and FUseOrgId = {2} AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FISDEFAULTINNERACCT='1' AND FID!={3} ",
                                 2,
                                 fundsOrgID, orgID, innerAccountId)
                            };

                            objs = QueryServiceHelper.GetDynamicObjectCollection(this.Context, qr);
                        }


                        // The new receive organisation is copied to every other row, so all
                        // transfer rows end up with one receive organisation. The row that raised
                        // the event already holds it and is skipped.
                        int entryrowCount = this.Model.GetEntryRowCount("FFUNDSTRANSFENTRY");
                        this.Model.BeginIniti();
                        for (int i = 0; i < entryrowCount; i++)
                        {
                            var tmpNewValue = e.NewValue;
                            if (i != e.Row)
                            {
                                this.Model.SetValue("FReceiveOrgId", tmpNewValue, i);
                                this.View.UpdateView("FReceiveOrgId", i);
                            }

                            //设置分录的银行账号值
                            if (isRecBill)
                            {
                                // Each SetValue is followed by UpdateView for the id field and its
                                // companion name field, so the grid shows the new value.
                                this.Model.SetValue("FENTRYBANKActID", null, i); this.View.UpdateView("FENTRYBANKActID", i);
                                this.View.UpdateView("FENTRYBANKActName", i);
                                this.Model.SetValue("FENTRYCASHActID", null, i); this.View.UpdateView("FENTRYCASHActID", i);
                                this.View.UpdateView("FENTRYCASHActName", i);
                            }
                            else if (isBillPay)
                            {
                                if (objs != null && objs.Count > 0)
                                {
                                    this.Model.SetValue("FOPPOSITEINNERACCTID", Convert.ToInt64(objs[0]["FID"]), i);
                                    this.View.UpdateView("FOPPOSITEINNERACCTID", i);
                                    this.View.UpdateView("FOPPOSITEINNERACCTNAME", i);
                                }
                                else
                                {
                                    this.Model.SetValue("FOPPOSITEINNERACCTID", null, i);
                                    this.View.UpdateView("FOPPOSITEINNERACCTID", i);
                                    this.View.UpdateView("FOPPOSITEINNERACCTNAME", i);
                                }
                            }
                            else
                            {
                                this.Model.SetValue("FOPPOSITEINNERACCTID", null, i);
                                this.View.UpdateView("FOPPOSITEINNERACCTID", i);
                                this.View.UpdateView("FOPPOSITEINNERACCTNAME", i);
                            }

                        }
                        this.Model.EndIniti();
                        break;
                    }
                // Moving the begin date keeps FLastEndDate one day earlier; for example, a begin
                // date on the 15th sets the 14th.
                case "FBEGINDATE":
                    var dt = Convert.ToDateTime(this.Model.GetValue("FBEGINDATE"));
                    this.Model.SetValue("FLastEndDate", dt.AddDays(-1));
                    break;
            }

        }

        /// <summary>
        /// Convert.ToDecimal turns a null result into 0. A zero or negative rate is ignored, while
        /// a positive one is written to FYearRate and the whole bill is saved at once.
        /// </summary>
        protected void CallbackFromYearRateInput(FormResult result)
        {
            var rawRate = Convert.ToDecimal(result.ReturnData);
            if (rawRate > 0)
            {
                this.Model.SetValue("FYearRate", rawRate);
                this.View.UpdateView("FYearRate");
                this.View.Model.Save();
            }
        }

        protected void CallbackFromInterestCalcParams(FormResult result)
        {
            // A null result or one that is not a dictionary does nothing. The date keys are cast
            // directly, so the dialog must return both FStartDate and FEndDate as DateTime.
            var returnData = result.ReturnData as Dictionary<string, object>;

            if (returnData != null)
            {
                DateTime startDate = (DateTime)returnData["FStartDate"];
                DateTime endDate = (DateTime)returnData["FEndDate"];
                var interestResult = string.Empty;
                // CalculateInterest returns the amount and, through interestResult, a message. Any
                // non-empty message is shown instead of applying the amount.
                var interestAmount = SCCommonFunction.CalculateInterest(this.Context, startDate, endDate, this.Model.DataObject, out interestResult);
                if (!ObjectUtils.IsNullOrEmpty(interestResult))
                {
                    this.View.ShowMessage(interestResult);
                    return;
                }
                // Only a positive amount is recorded. A zero amount still shows the summary
                // message below but changes and saves nothing.
                if (interestAmount > 0)
                {
                    // Repayment and interest totals are re-read from the stored bill by its FID,
                    // so the model's in-memory values are replaced by the saved ones before the
                    // new interest is added.
                    QueryBuilderParemeter qr = new QueryBuilderParemeter()
                    {
                        FormId = "SC_FundsTransf",
                        SelectItems = SelectorItemInfo.CreateItems("FRepayCount,FRepayAmount,FOwedAmount,FInterestAmount,FRepaidInterest,FOwedInterest"),
                        FilterClauseWihtKey = "FID=" + this.View.Model.GetPKValue().ToString()
                    };

                    DynamicObjectCollection objs = QueryServiceHelper.GetDynamicObjectCollection(this.Context, qr);
                    if (objs.Count > 0)
                    {
                        this.Model.DataObject["RepayCount"] = Convert.ToInt32(objs[0]["FRepayCount"]);
                        this.View.UpdateView("FRepayCount");
                        this.Model.DataObject["RepayAmount"] = Convert.ToDecimal(objs[0]["FRepayAmount"]);
                        this.View.UpdateView("FRepayAmount");
                        this.Model.DataObject["OwedAmount"] = Convert.ToDecimal(objs[0]["FOwedAmount"]);
                        this.View.UpdateView("FOwedAmount");
                        this.Model.DataObject["RepaidInterest"] = Convert.ToDecimal(objs[0]["FRepaidInterest"]);
                        this.View.UpdateView("FRepaidInterest");

                        // Accumulated interest and owed interest each become the stored value plus
                        // the new amount; for example, 100 stored plus 25 computed gives 125.
                        this.Model.SetValue("FInterestAmount", interestAmount + Convert.ToDecimal(objs[0]["FInterestAmount"]));
                        this.Model.SetValue("FOwedInterest", interestAmount + Convert.ToDecimal(objs[0]["FOwedInterest"]));
                    }

                    // The period end becomes the new FLastEndDate, which the tbCalcInterest
                    // handler passes to the next interest dialog.
                    this.Model.SetValue("FLastEndDate", endDate);

                    // The new interest row becomes the current row of that entity, and its index
                    // is used for the writes below.
                    this.Model.CreateNewEntryRow("FFUNDSINTERESTFENTRY");

                    int row = this.Model.GetEntryCurrentRowIndex("FFUNDSINTERESTFENTRY");
                    this.Model.SetValue("FCalcDate", TimeServiceHelper.GetSystemDateTime(this.Context).Date, row);
                    this.Model.SetValue("FStartDate", startDate, row);
                    this.Model.SetValue("FFinishDate", endDate, row);
                    this.Model.SetValue("FDetailInterestAmt", interestAmount, row);
                    // The local-currency interest is the amount times FEXCHANGERATE; for example,
                    // 25 at rate 6.5 gives 162.5.
                    this.Model.SetValue("FMainDetailInterest",
                                        interestAmount * Convert.ToDecimal(this.Model.GetValue("FEXCHANGERATE")), row);
                    //保存单据
                    this.View.Model.Save();
                }
                // The summary shows the bill number, the dialog's dates and the interest with two
                // decimals.
                this.View.ShowMessage(string.Format(ResManager.LoadKDString("计息对象{0}，开始日期{1}，终止日期{2}，利息金额{3:N2}", "0031140000019040",
                         SubSystemType.FINANCIAL), this.Model.GetValue("FBillNo"),
                    returnData["FStartDate"], returnData["FEndDate"], interestAmount));
            }
        }

        /// <summary>
        /// 根据当前上下文中的账套集合+权限过滤子句获得最终的组织过滤条件
        /// </summary>
        /// <param name="listFilter">原始的过滤条件</param>
        /// <returns>生成的过滤条件</returns>
        protected string GetStartedOrgFilter(string listFilter)
        {
            // Organisations are those returned for the CN module with a CNStartDate. With ids 3
            // and 8, the clause is "FORGID in (3,8)".
            var strFilter = string.Empty;
            var orgIds = CommonServiceHelper.GetOrgsWithStartDate(this.Context, "CN", "CNStartDate");
            
            // No started organisation gives " 1 = 2 ", which matches no row and leaves the list
            // empty.
            if (orgIds.Count <= 0)
            {
                strFilter = " 1 = 2 ";
            }
            else
            {
                strFilter = string.Format("FORGID in ({0})", string.Join(",", orgIds));
            }

            // The organisation clause is appended to a non-blank incoming filter with AND.
            if (string.IsNullOrWhiteSpace(listFilter))
                return strFilter;
            else
                return listFilter + " AND " + strFilter;
        }

        /// <summary>
        /// Receipt bills must have settle status 0 or 4, match the bill currency when one is set,
        /// and belong to the pay organisation both as pay and settle organisation.
        /// </summary>
        private string GetFilterBillRec(string filter)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(string.Format(" FSETTLESTATUS IN ({0},{1}) ", 0, 4));

            long currencyId = this.Model.GetBaseDataID("FCURRENCYID");
            if (currencyId > 0)
            {
                sb.Append(string.Format(" AND FCURRENCYID={0} ", currencyId));
            }

            long orgId = this.Model.GetBaseDataID("FPayOrgID");
            if (orgId > 0)
            {
                sb.Append(string.Format(" AND FPAYORGID={0} AND FSETTLEORGID={0} ", orgId));
            }
            else
            {
                // Throwing here stops the lookup and shows the message when no pay organisation is
                // chosen.
                throw new KDException("", ResManager.LoadKDString("请先录入借出组织的内容！", "0031140000036505", SubSystemType.FINANCIAL));
            }

            // Bills already linked on any transfer row are excluded; for example, ids 7 and 9 add
            // " AND FBILLID NOT IN (7,9) ".
            IEnumerable<long> ids = GetBillIDs("FRECBILLID_ID");

            if (ids != null && ids.Count() > 0)
            {
                sb.Append(string.Format(" AND FBILLID NOT IN ({0}) ", string.Join(",", ids)));
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(filter))
            {
                return sb.ToString();
            }
            else
            {
                return filter + " AND " + sb.ToString();
            }
        }

        /// <summary>
        /// 获取当前分录中的BillID
        /// </summary>
        /// <returns></returns>
        private IEnumerable<long> GetBillIDs(string billIDName)
        {
            // All transfer rows are scanned, not only the current one. Convert.ToInt64 turns a
            // null id into 0, so empty rows are dropped by the positive check, and Distinct
            // removes repeats.
            DynamicObjectCollection entries = this.Model.GetEntityDataObject(this.View.BusinessInfo.GetEntity("FFUNDSTRANSFENTRY"));

            return
                (from w in entries where Convert.ToInt64(w[billIDName]) > 0 select Convert.ToInt64(w[billIDName])).Distinct
                    ();
        }

        /// <summary>
        /// Payment bills must be unsettled (status 0) with their whole amount still open, since the
        /// left amount must equal the full amount.
        /// </summary>
        private string GetFilterBill(string filter, int row)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(string.Format(" FSETTLESTATUS={0} AND FPARLEFTAMOUNTFOR=FPARAMOUNTFOR ", 0));

            long currencyId = this.Model.GetBaseDataID("FCURRENCYID");
            if (currencyId > 0)
            {
                sb.Append(string.Format(" AND FCURRENCYID={0} ", currencyId));
            }

            long orgId = this.Model.GetBaseDataID("FPayOrgID");
            if (orgId > 0)
            {
                sb.Append(string.Format(" AND FPAYORGID={0} AND FSETTLEORGID={0} ", orgId));
            }
            else
            {
                throw new KDException("", ResManager.LoadKDString("请先录入借出组织的内容！", "0031140000036505", SubSystemType.FINANCIAL));
            }

            // The contact unit must be the receive organisation of the row being edited, typed as
            // an organisation. Without it, the lookup is stopped with a message.
            long borrowOrgId = this.Model.GetBaseDataID("FReceiveOrgId", row);
            if (borrowOrgId > 0)
            {
                sb.Append(string.Format(" AND FCONTACTUNITTYPE='{0}' AND FCONTACTUNIT={1} ", "ORG_Organizations", borrowOrgId));
            }
            else
            {
                throw new KDException("", ResManager.LoadKDString("请先录入借入组织的内容！", "0031140000036506", SubSystemType.FINANCIAL));
            }

            IEnumerable<long> ids = GetBillIDs("FPAYBILLID_ID");

            if (ids != null && ids.Count() > 0)
            {
                sb.Append(string.Format(" AND FBILLID NOT IN ({0}) ", string.Join(",", ids)));
            }

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(filter))
            {
                return sb.ToString();
            }
            else
            {
                return filter + " AND " + sb.ToString();
            }
        }
        /// <summary>
        /// 银行账户的过滤
        /// </summary>
        /// <param name="strSourceFilter"></param>
        /// <returns></returns>
        public virtual string GetFaccountidFilter(string strSourceFilter)
        {
            // Without a settlement type, the incoming filter is returned unchanged.
            string strMyFilter = string.Empty;
            DynamicObject settleType = this.View.Model.GetValue("FSettleTypeID") as DynamicObject;
            if (ObjectUtils.IsNullOrEmpty(settleType))
                return strSourceFilter;
            long category = Convert.ToInt64(settleType["SETTLECATEGORY"]);
            // Settlement category 19 allows account type '1' and 20 allows '2'. Any other
            // category, such as 5, allows only type '0'.
            if (category <= 20 && category >= 19)
            {
                switch (category - 19)
                {
                    case 0: strMyFilter = " FACCOUNTTYPE='1'   "; break;
                    case 1: strMyFilter = " FACCOUNTTYPE='2'   "; break;
                    default: strMyFilter = " FACCOUNTTYPE='0'   "; break;
                }
            }
            else
            {
                strMyFilter = " FACCOUNTTYPE='0'   ";
            }

            return StringUtils.JoinFilterString(strSourceFilter, strMyFilter, "AND");
        }

        /// <summary>
        /// Maps the bill type to the function code matched inside FORGFUNCTIONS. An unlisted bill
        /// type returns null.
        /// </summary>
        protected virtual string GetFundsOrgFuncByBillType(string billType)
        {
            string orgFunc = null;
            switch (billType)
            {
                case "552b125d0c0fe0":
                    orgFunc = "111";
                    break;
                case "546d4a78d26794":
                case "552b12170c0fac":
                    orgFunc = "110";
                    break;
            }
            return orgFunc;
        }

        /// <summary>
        /// Pay and receive organisations use the same codes: "110" for the first two bill types and
        /// "107" for 552b12170c0fac.
        /// </summary>
        protected virtual string GetPayOrgFuncByBillType(string billType)
        {
            string orgFunc = null;

            switch (billType)
            {
                case "552b125d0c0fe0":
                    orgFunc = "110";
                    break;
                case "546d4a78d26794":
                    orgFunc = "110";
                    break;
                case "552b12170c0fac":
                    orgFunc = "107";
                    break;
            }

            return orgFunc;
        }

        /// <summary>
        /// Same mapping as the pay organisation helper. It is kept separate and virtual, so a
        /// subclass can change either side alone.
        /// </summary>
        protected virtual string GetReceiveOrgFuncByBillType(string billType)
        {
            string orgFunc = null;
            switch (billType)
            {
                case "552b125d0c0fe0":
                    orgFunc = "110";
                    break;
                case "546d4a78d26794":
                    orgFunc = "110";
                    break;
                case "552b12170c0fac":
                    orgFunc = "107";
                    break;
            }
            return orgFunc;
        }
    }
}
