/*
 * Drives the receive settlement bill's edit form. It reacts to toolbar clicks, row creation and
 * deletion, F7 lookups and field changes by filling defaults, restricting choices and recomputing
 * rates. When the pay unit changes, the unit's record is loaded to derive a default settlement
 * type, opposite bank account fields and the bill currency. When a settlement type changes, a
 * default bank or cash account is chosen. Write-off bill lookups build SQL filter text from header
 * fields and append it to the incoming filter, while each settle entry row keeps its own currency,
 * main currency, exchange type and rate, recomputed when the settle org, settle currency or bill
 * date changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.K3.FIN.Core;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.SqlBuilder.Constants;
using Kingdee.BOS.SqlBuilder.WhereExpression.Function;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.K3.FIN.Business.PlugIn.AbstractARAPPlugIn;
using Kingdee.K3.FIN.Core.Common;
using Kingdee.BOS.Resource;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.JSON;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.ReceiveSettle
{
    /// <summary>
    /// 收/付款结算单单据插件  
    /// </summary> 
    [System.ComponentModel.Description("收款结算单表单插件")]
    public class SCReceiveSettleEdit : ScBillEditBase
    {
        /// <summary>
        /// 结算方式数据集
        /// </summary>
        private DynamicObjectCollection Fsettletypedata;
        /// <summary>
        /// 银行账户数据集
        /// </summary>
        private DynamicObjectCollection FAccountData;

        #region 属性
        /// <summary>
        /// 分录行数
        /// </summary>
        public int DetailEntryRows
        {
            get
            {
                // Counts rows of the detail entry FRECEIVESETTLEBILLENTRY. The loops that use this
                // property reread it on every pass, so the count is always current.
                return this.View.Model.GetEntryRowCount("FRECEIVESETTLEBILLENTRY");
            }
        }

        /// <summary>
        /// 付款往来单位类型
        /// </summary>
        private string PayUnitType {
            get {
                // Reads the header value at row 0 and passes null as the fallback, so callers get
                // null rather than an empty string when no type is set.
                return this.View.Model.GetValue<string>("FPAYUNITTYPE", 0, null);
            }
        }
        #endregion

        #region 插件事件 

        /// <summary>
        /// 工具栏按钮点击后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            // Base handling runs first. The key is then upper-cased so the upper-case case labels
            // match whatever casing the toolbar uses.
            base.AfterBarItemClick(e);
            //根据菜单项Key处理事件
            switch (e.BarItemKey.ToUpper())
            {
                // All three push buttons share one follow-up: once the push has run, the
                // settle-purpose controls are disabled on the form.
                case "TBSPLITPUSH":
                case "TBPUSHRECBILL":
                case "TBPUSHREFUND":
                    //付款用途分录锁定
                    LockSettleEntry();
                    break;
                // 1 and 2 are the selector codes SplitQuery switches on: 1 opens the blend record
                // and 2 opens the used-bill list.
                case "TBQUERYBLEND":
                    SplitQuery(1);
                    break;
                case "TBQUERYBILL":
                    SplitQuery(2);
                    break;
            }
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            // The receipt bill button is matched case-insensitively here rather than by
            // upper-casing. The dialog itself is opened by BaseFunction.ShowReceiptBill with the
            // current view.
            base.BarItemClick(e);

            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryReceiptBill"))
            {
                BaseFunction.ShowReceiptBill(this.View);
            }
        }
        /// <summary>
        /// <para>根据传入类型查询预收款核销记录或者使用单据明细</para>
        /// </summary>
        /// <param name="type"></param>
        private void SplitQuery(int type)
        {
            // A bill in add-new mode has no saved data to query, so both queries return
            // immediately.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                return;
            }
            //得到当前单据体信息
            DynamicObject bill = this.View.Model.DataObject;
            // In view mode the bill is reloaded from the database by primary key, so the query
            // uses persisted values. In edit mode the in-memory data object is passed as is,
            // including unsaved changes.
            if (this.View.OpenParameter.Status == OperationStatus.VIEW)
            {
                //如果为浏览状态，则重新获取数据包，因为预收款核销预览可能导费修改了单据的IsSplit字段
                bill = BusinessDataServiceHelper.LoadSingle(Context, this.View.Model.GetPKValue(),
                    this.View.BusinessInfo.GetDynamicObjectType());
            }

            // Any type other than 1 or 2 falls through the switch and does nothing.
            switch (type)
            {
                //预收款核销记录查询
                case 1:
                    SCReceiveSettleCommonFun.OpenBlendRecord(this.Context, bill, this.View);
                    break;
                //使用单据明细查询
                case 2:
                    SCReceiveSettleCommonFun.OpenUseBillList(this.Context, bill, this.View);
                    break;
            }
        }

        /// <summary>
        /// 锁定付款用途分录
        /// </summary>
        private void LockSettleEntry()
        {
            // One flag drives every Enabled assignment below, so all seven controls are disabled
            // together by this call.
            bool enabled = false;
            this.View.GetControl("FSETTLEORGID").Enabled = enabled;
            this.View.GetControl("FCONTACTUNITTYPE").Enabled = enabled;
            this.View.GetControl("FCONTACTUNIT").Enabled = enabled;
            this.View.GetControl("FSETTLETYPEID_S").Enabled = enabled;
            this.View.GetControl("FSETTLEAMOUNTFOR").Enabled = enabled;
            this.View.GetControl("FCOMMENT_S").Enabled = enabled;
            this.View.GetControl("FRECAMOUNTFOR_H").Enabled = enabled;
                      
        }

        /// <summary>
        /// 数据绑定完成后事件
        /// </summary>
        /// <param name="e">主键</param>
        /// <remarks>用于非序列化字段的计算</remarks>
        public override void AfterBindData(EventArgs e)
        {
            // Order matters here. Copy handling resets the header rate first, then the header rate
            // scale is applied, and finally each settle entry row gets the scale of its own
            // exchange type.
            base.AfterBindData(e);
            this.OnAfterCopyData();
            this.SetExchageScale();
            // Counts the settle entry FRECESETTLEENTRY, not the detail entry counted by
            // DetailEntryRows.
            int rows = this.Model.GetEntryRowCount("FRECESETTLEENTRY");
            for (int row = 0; row < rows; row++)
            {
                this.SetSetExchageScale(row);
            }
        }

        /// <summary>
        /// 执行完新增操作后事件
        /// </summary>
        /// <param name="e">事件参数</param>
        /// <remarks>新建、复制都会触发该事件，在这个事件里面可以对新建、复制状态下的单据头、单据体赋初值，以免这一部分逻辑与服务器交互，影响性能</remarks>
        public override void AfterCreateNewData(EventArgs e)
        {
            // The funds org check in ActionAfterCreateNewData runs before the entry defaults. As a
            // result, the account query in SetDefaultAccountId sees the funds org value left by
            // that check, which may have been cleared.
            base.AfterCreateNewData(e);
            this.ActionAfterCreateNewData();
            this.SetEntrySettleTypeAndAccount();
        }

        /// <summary>
        /// 新增单据体行后事件
        /// </summary>
        /// <param name="e">事件参数，包含行号、分录集合等信息</param>
        /// <remarks>客户端在界面上增加一个行后将立刻触发该事件</remarks>
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            // Dispatches by entity key. Detail rows get settlement type, account and opposite bank
            // defaults, while settle entry rows copy the header pay unit and set settle defaults.
            // Other entities are ignored.
            base.AfterCreateNewEntryRow(e);
            //根据单据体Key处理事件
            switch (e.Entity.Key.ToUpper())
            {
                case "FRECEIVESETTLEBILLENTRY":
                    this.AfterCreateEntryRow(e.Row);
                    break;
                case "FRECESETTLEENTRY":
                    this.AfterCreateSettleEntryRow(e.Row);
                    break;
            }
        }
        #region 删除分录行
        /// <summary>
        /// 删除分录信息前事件
        /// </summary>
        /// <param name="e">事件参数</param>
        /// <remarks>
        /// 客户端删除一个或多个行前将触发该事件。
        /// 对于删除操作可在该事件中进行检查，阻止不合法的删除操作或检查操作等
        /// </remarks>
        public override void BeforeDeleteRow(BeforeDeleteRowEventArgs e)
        {
            // Only the settle entry FRECESETTLEENTRY has a delete check; deletions on every other
            // entry pass through unchanged.
            base.BeforeDeleteRow(e);
            //根据单据体Key处理事件
            switch (e.EntityKey.ToUpper())
            {
                case "FRECESETTLEENTRY":
                    this.BeforeDeleteSettleEntryRow(e);
                    break;
            }
        }
        /// <summary>
        /// 删除付款用途分录行前
        /// </summary>
        /// <param name="e"></param>
        protected void BeforeDeleteSettleEntryRow(BeforeDeleteRowEventArgs e)
        {
            // Any positive pushed amount cancels the deletion and shows a message. A total of zero
            // or less, or any row on an unsaved bill, lets the deletion proceed.
            if (this.GetReleteAmountFor(e.Row) > 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("该分录已下推过，不允许删除!", "0031140000023843", SubSystemType.FIN));
                e.Cancel = true;
            }          
        }
        /// <summary>
        /// <para>获得付款用途分录累计下推金额</para>
        /// </summary>
        /// <returns></returns>
        private decimal GetReleteAmountFor(int row)
        {
            // An add-new bill, or one without a primary key, has no stored rows. The pushed amount
            // is then taken as 0 without querying the database.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW || this.View.Model.GetPKValue() == null)
            {
                return 0;
            }

            // Queries the stored FRELATEAMOUNTFOR of one settle entry row, selected by the bill's
            // FID and the row's entry primary key. The value comes from the database rather than
            // the form model, so it reflects the last save.
            QueryBuilderParemeter qbp = new QueryBuilderParemeter();
            qbp.FormId = this.View.BusinessInfo.GetForm().Id;
            qbp.SelectItems = new List<SelectorItemInfo>() { new SelectorItemInfo("FRELATEAMOUNTFOR") };
            // Example: a bill id 1001 and an entry id 5 produce the clause "FID=1001 AND
            // FRECESETTLEENTRY_FEntryID=5".
            qbp.FilterClauseWihtKey = string.Format(@"FID={0} AND FRECESETTLEENTRY_FEntryID={1}",
                               this.View.Model.GetPKValue(), this.View.Model.GetEntryPKValue("FRECESETTLEENTRY", row));
            qbp.DefaultJoinOption = QueryBuilderParemeter.JoinOption.NecessaryJoin;
            DynamicObjectCollection dycRst = QueryServiceHelper.GetDynamicObjectCollection(this.Context, qbp);
            // Exactly one result row is expected. Zero rows or several rows both make the method
            // return 0.
            if (dycRst != null && dycRst.Count == 1)
            {
                return Convert.ToDecimal(dycRst[0][0]);
            }
            return 0;
        }
        #endregion
        #endregion

        #region F7事件
        /// <summary>
        /// 基础资料F7选单执行前行为
        /// </summary>
        /// <param name="e">事件参数</param>
        /// <remarks>客户端点击F7操作前将触发该事件</remarks>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // Base filtering runs first. Each case below then replaces or extends
            // e.ListFilterParameter.Filter for the field being looked up.
            base.BeforeF7Select(e);

            switch (e.FieldKey)
            {
                case "FFundsOrgID":
                    // For the funds org lookup, the existing filter is ANDed with the
                    // permitted-org filter. GetStartedOrgFilter then narrows the list further to
                    // orgs that have a cashier start date.
                    e.ListFilterParameter.Filter = this.GetStartedOrgFilter(
                        StringUtils.JoinFilterString(e.ListFilterParameter.Filter, OrgsWithPermission(), "AND"));
                    break;
                case "FBILLID":
                    // The write-off bill filter depends on the settlement type of the row being
                    // edited; see GetBillFilter.
                    e.ListFilterParameter.Filter = this.GetBillFilter(e.ListFilterParameter.Filter, e.Row);
                    break;
                case "FOPPOSITEBANKACCOUNT":
                    // The opposite bank account lookup does not change the list filter. It opens a
                    // separate dialog through ShowOppositeBankAcc instead.
                    this.ShowOppositeBankAcc();
                    break;
                case "FACCOUNTID":
                    e.ListFilterParameter.Filter = this.GetFaccountidFilter(e.ListFilterParameter.Filter, e.Row);
                    break;
            }

            // These four lookups are forced to single selection. The show parameter is cast to
            // ListShowParameter to reach its MultiSelect flag.
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FACCOUNTID") 
                || StringUtils.EqualsIgnoreCase(e.FieldKey, "FCASHACCOUNTID")
                || StringUtils.EqualsIgnoreCase(e.FieldKey, "FBILLID")
                || StringUtils.EqualsIgnoreCase(e.FieldKey, "FCONTACTUNIT"))
            {
                (e.DynamicFormShowParameter as ListShowParameter).MultiSelect = false;
            }
        }

        /// <summary>
        /// BOS OT的F6录入，BOS OT把基本资料的列表过滤前触发该事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            // Funds org values typed in by number get the same permission and started-org
            // restriction as the F7 list, so typing cannot reach orgs the list would hide.
            if (StringUtils.EqualsIgnoreCase(e.BaseDataFieldKey, "FFundsOrgID"))
            {
                e.Filter = this.GetStartedOrgFilter(StringUtils.JoinFilterString(e.Filter,
                    OrgsWithPermission(), "AND"));
            } 
        }

        /// <summary>
        /// 数据发生变化
        /// </summary>
        /// <remarks>
        /// 客户端改变字段值触发该事件
        /// </remarks>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);

            // The field key is upper-cased so the case labels match regardless of the key's
            // casing.
            switch (e.Field.Key.ToUpper())
            {
                case "FSETTLETYPEID":
                    // A new settlement type on a detail row recomputes that row's default account.
                    // For TYPE 2 it also refreshes opposite bank info, and for TYPE 1 it fills the
                    // cash account.
                    DynamicObject settleTypeObj = this.View.Model.GetValue<DynamicObject>("FSETTLETYPEID", e.Row);
                    this.SetDefaultAccountId(settleTypeObj, e.Row);
                    break;
                case "FPAYUNIT":
                    // A pay unit change first resets the settlement type and opposite bank info on
                    // every detail row, then sets the bill currency from the unit's record.
                    this.SetDefaultBankInfoAndSettleTypeByPayUnit();
                    this.SetDefaultCurByPayUnit();
                    break;
                case "FSETTLEORGID":
                    // A settle org change clears the row's contact unit. It then reloads the org's
                    // main currency and exchange type and recalculates the row's rate.
                    this.AfterChangeSettleOrgId(e.Row);
                    this.SetSetCurrencyAndExchangeType(e.Row);
                    break;
                case "FSETTLECUR":
                    this.SetSetExchangeRate(e.Row);
                    break;
                case "FDATE":
                    // Rate lookups are dated by FDate, so a date change recalculates the rate on
                    // every settle entry row.
                    int rows = this.Model.GetEntryRowCount("FRECESETTLEENTRY");
                    for (int row = 0; row < rows; row++)
                    {
                        this.SetSetExchangeRate(row);
                    }
                    break;
            }
        }

        /// <summary>
        /// 字段值更新前
        /// </summary>
        /// <param name="e">字段标识</param>
        /// <remarks>客户端修改值时触发该事件，在实现时应注意控制和赋值的区别</remarks>
        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            // Runs before the new value is written, so cancelling the event keeps the old value in
            // the field.
            base.BeforeUpdateValue(e);

            switch (e.Key.ToUpper())
            {
                // Rejects a receivable amount above the planned amount only when the plan is
                // positive; with a plan of 0, any amount passes. Example: with a plan of 500, an
                // input of 600 is cancelled with an error and 500 is accepted.
                case "FRECAMOUNTFOR_H":
                    //本次应收大于计划收款拦截
                    if (this.View.Model.GetValue<decimal>("FPLANRECAMOUNTFOR", e.Row) > 0
                        && Convert.ToDecimal(e.Value) > this.View.Model.GetValue<decimal>("FPLANRECAMOUNTFOR", e.Row))
                    {
                        e.Cancel = true;
                        View.ShowErrMessage(ResManager.LoadKDString("本次应收金额不允许大于计划收款金额！", "0031140000039359", SubSystemType.FIN));
                    }
                    break;
            }
        }
        #endregion

        #region 其他方法
        /// <summary>
        /// <para>结算组织改变时，清空往来单位</para>
        /// </summary>
        /// <param name="row"></param>
        private void AfterChangeSettleOrgId(int row)
        {
            // The contact unit is cleared because it was chosen under the previous settle org.
            // UpdateView then refreshes only that row's cell.
            this.View.Model.SetValue("FCONTACTUNIT", null, row);
            this.View.UpdateView("FCONTACTUNIT", row);
        }

        /// <summary>
        /// 单据体复制行时,对行的值赋值
        /// <para>例如:一条分录某列的值等于另外一条分录相同列的值</para>
        /// </summary>
        /// <param name="key"></param>
        /// <param name="sRow"></param>
        /// <param name="dRow"></param>
        private void CopyValue(string key, int sRow, int dRow)
        {
            this.View.Model.SetValue(key, this.View.Model.GetValue(key, sRow), dRow);
        }

        /// <summary>
        /// 付款往来单位信息界面关闭
        /// </summary>
        /// <param name="result"></param>
        private void ChildFromClosed(FormResult result)
        {
            // Closing the dialog without a selection returns null data, which leaves the row
            // unchanged.
            if (result.ReturnData == null)
            {
                return;
            }

            // The return data is cast to a string dictionary. Each of the three keys is optional,
            // and only the keys present overwrite their field.
            Dictionary<string, string> retDics = (Dictionary<string, string>)result.ReturnData;
            // Results are written to the detail entry's current row, not to a row index passed in
            // from the F7 event.
            int bankRow = this.View.Model.GetEntryCurrentRowIndex("FRECEIVESETTLEBILLENTRY");
            if (retDics.ContainsKey("FBANKHOLDER"))
            {
                this.View.Model.SetValue("FOPPOSITECCOUNTNAME", retDics["FBANKHOLDER"], bankRow);
                this.View.UpdateView("FOPPOSITECCOUNTNAME", bankRow);
            }

            if (retDics.ContainsKey("FOPENBANKNAME"))
            {
                this.View.Model.SetValue("FOPPOSITEBANKNAME", retDics["FOPENBANKNAME"], bankRow);
                this.View.UpdateView("FOPPOSITEBANKNAME", bankRow);
            }

            if (retDics.ContainsKey("FBANKCODE"))
            {
                this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", retDics["FBANKCODE"], bankRow);
                this.View.UpdateView("FOPPOSITEBANKACCOUNT", bankRow);
            }
        }


        /// <summary>
        /// 复制生成单据后，重新设置汇率并触发分录金额计算
        /// </summary>
        protected void OnAfterCopyData()
        {
            // Only bills created by copying get their rates reset; new and reopened bills keep
            // theirs.
            if (this.View.OpenParameter.CreateFrom == CreateFrom.Copy)
            {
                // The header rate is recomputed first. Next, the rate field's editability is set
                // from the org parameter, and finally the amount rules rerun on each detail row.
                this.SetExchangeRate();
                this.ControlExchangeRateByPara(Model.GetBaseDataID(orgFieldKey), FEXCHANGERATE);
                this.RaiseChangeDataAfterCopyData();
            }
        }

        /// <summary>
        /// 单据拷贝生成，需要触发应收金额实付-本次核销手续费计算。
        /// </summary>
        protected void RaiseChangeDataAfterCopyData()
        {
            // Fires the FRECAMOUNTFOR_E data-changed rule once per detail row. Each call passes
            // that row's data object, so the dependent fields of that row recompute.
            Entity detailEntity = this.View.BusinessInfo.GetEntity("FRECEIVESETTLEBILLENTRY");

            for (int i = 0; i < this.DetailEntryRows; i++)
            {
                this.View.RuleContainer.RaiseDataChanged(
                    "FRECAMOUNTFOR_E", 
                    this.Model.GetEntityDataObject(detailEntity, i), 
                    new BOSActionExecuteContext(this.View));
            }
        }

        /// <summary>
        /// 设置折算的精度
        /// </summary>
        private void SetExchageScale()
        {
            // 获取折算方式
            long exchageRateType = Model.GetBaseDataID("FEXCHANGETYPE");
            //获取对应汇率类型的精度
            int decimalMaxNumber = CommonServiceHelper.GetExchangeRateTypeDecimal(Context, exchageRateType);
            //把该精度加入精度缓存
            DecimalFieldAppearance appearance = this.View.GetFieldEditor<FieldEditor>("FEXCHANGERATE", 0).ControlAppearance as DecimalFieldAppearance;
            // The decimal count of the header exchange type becomes the display scale of
            // FEXCHANGERATE. The whole header is then redrawn so the rate shows with that scale.
            this.View.StyleManager.SetScale(appearance, (short)decimalMaxNumber);
            this.View.UpdateView("FBillHead");
        }

        /// <summary>
        /// 显示对方银行账户信息
        /// </summary>
        private void ShowOppositeBankAcc()
        {
            // Reads the pay unit type and id from the header. The dialog opens only for a
            // supplier, customer or employee unit with a positive id; otherwise the F7 click does
            // nothing.
            string unitType = this.View.Model.GetValue<string>("FPAYUNITTYPE", 0, string.Empty);
            long unitId = this.View.Model.GetValue<long>("FPAYUNIT", 0, 0);

            if (StringUtils.EqualsIgnoreCase(unitType, "BD_Supplier") ||
            StringUtils.EqualsIgnoreCase(unitType, "BD_Customer") ||
            StringUtils.EqualsIgnoreCase(unitType, "BD_Empinfo")) 
            {
                if(unitId > 0)
                {
                    DynamicFormShowParameter para = new DynamicFormShowParameter();
                    para.PageId = Guid.NewGuid().ToString();
                    para.FormId = "CN_OPPBANKINFO";
                    para.CustomComplexParams.Add("UNITID", unitId);
                    para.CustomComplexParams.Add("UNITTYPE", unitType);
                     
                    // ChildFromClosed receives the dialog result and copies the chosen holder,
                    // bank name and account into the current detail row.
                    this.View.ShowForm(para, new Action<FormResult>(ChildFromClosed));
                }      
            }
        }

        /// <summary>
        /// 根据结算方式分录更新对方银行账户信息
        /// <para>根据当前付款往来单位类型调用不同的服务设置往来账户</para>
        /// </summary>
        private void UpdatedBySettleTypeChanged(int row)
        {
            // Only bankInfo is used and the settlement type output is discarded, so this path
            // changes bank fields but never the settlement type.
            long settleTypeId = 0;
            DynamicObject bankInfo;          
            this.GetSettleTypeAndAccountByBizType(out settleTypeId, out bankInfo);
            this.UpdateBankInfo(row, bankInfo);
        }

        /// <summary>
        /// 更新往来银行账户信息
        /// </summary>
        /// <param name="row"></param>
        /// <param name="bankInfo"></param>
        private void UpdateBankInfo(int row, DynamicObject bankInfo)
        {
            // Empty bank info clears all three opposite fields, so values from a previous unit do
            // not remain.
            if (ObjectUtils.IsNullOrEmpty(bankInfo))
            {
                this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", null, row);
                this.View.Model.SetValue("FOPPOSITECCOUNTNAME", null, row);
                this.View.Model.SetValue("FOPPOSITEBANKNAME", null, row);
                this.View.UpdateView("FOPPOSITEBANKACCOUNT", row);
                this.View.UpdateView("FOPPOSITECCOUNTNAME", row);
                this.View.UpdateView("FOPPOSITEBANKNAME", row);
            }
            else
            {
                // Each unit type exposes its bank data under different property names. Suppliers
                // and employees use BankCode, BankHolder and OpenBankName, while customers use
                // BANKCODE, ACCOUNTNAME and OPENBANKNAME. Any other type sets nothing, but the
                // cells are still refreshed.
                string payUnitType = this.View.Model.GetValue("FPAYUNITTYPE").ToString();
                if (StringUtils.EqualsIgnoreCase(payUnitType, "BD_Supplier"))
                {
                    this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", Convert.ToString(bankInfo["BankCode"]), row);
                    this.View.Model.SetValue("FOPPOSITECCOUNTNAME", Convert.ToString(bankInfo["BankHolder"]), row);
                    this.View.Model.SetValue("FOPPOSITEBANKNAME", Convert.ToString(bankInfo["OpenBankName"]), row);
                }
                else if (StringUtils.EqualsIgnoreCase(payUnitType, "BD_Customer"))
                {
                    this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", Convert.ToString(bankInfo["BANKCODE"]), row);
                    this.View.Model.SetValue("FOPPOSITECCOUNTNAME", Convert.ToString(bankInfo["ACCOUNTNAME"]), row);
                    this.View.Model.SetValue("FOPPOSITEBANKNAME", Convert.ToString(bankInfo["OPENBANKNAME"]), row);
                }
                else if (StringUtils.EqualsIgnoreCase(payUnitType, "BD_Empinfo"))
                {
                    this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", Convert.ToString(bankInfo["BankCode"]), row);
                    this.View.Model.SetValue("FOPPOSITECCOUNTNAME", Convert.ToString(bankInfo["BankHolder"]), row);
                    this.View.Model.SetValue("FOPPOSITEBANKNAME", Convert.ToString(bankInfo["OpenBankName"]), row);
                }

                this.View.UpdateView("FOPPOSITEBANKACCOUNT", row);
                this.View.UpdateView("FOPPOSITECCOUNTNAME", row);
                this.View.UpdateView("FOPPOSITEBANKNAME", row);
            }
        }

        /// <summary>
        /// <para>根据付款对象重置收款结算信息：缺省账户+结算方式</para>
        /// </summary>
        private void SetDefaultBankInfoAndSettleTypeByPayUnit()
        {
            //处于红冲时无须设默认值
            if (!string.IsNullOrWhiteSpace(this.View.Model.GetValue<string>("FWBSETTLENO", 0, null)))
            {
                // A non-empty FWBSETTLENO makes a pay unit change keep the existing settlement
                // types and bank info on all rows.
                return;
            }
            long settleTypeId = 0;          
            DynamicObject bankInfo = null;
            // The lookup runs once, and its result is applied to every detail row in the loop
            // below.
            var getSuccess = this.GetSettleTypeAndAccountByBizType(out settleTypeId, out bankInfo);
            
            for (int i = 0; i < this.DetailEntryRows; i++)
            {
                //预授权时，设置付款用途不清空
                var settleType = this.View.Model.GetValue("FSETTLETYPEID", i) as DynamicObject;
                // && binds tighter than ||, so the default replaces the row's type when a default
                // was found and the row either has no type or its TYPE is not "3". Example: a
                // current TYPE of "2" is replaced, while "3" is kept.
                if (settleTypeId > 0 && (settleType != null && settleType["TYPE"].ToString() != "3" ||
                    settleType == null))
                {
                    this.View.Model.SetItemValueByID("FSETTLETYPEID", settleTypeId, i);
                    this.View.UpdateView("FSETTLETYPEID", i);
                }
                
                // Bank info is written only when the lookup succeeded. A failed lookup leaves the
                // opposite fields as they were, while a successful lookup with empty bank info
                // clears them.
                if (getSuccess)
                {
                    this.UpdateBankInfo(i, bankInfo);
                }
            }
        }

        /// <summary>
        /// <para>根据付款对象重置币种： 根据付款单位不同，区分客户和供应商，从客户供应商对应的往来币别中默认币别。</para>
        /// </summary>
        private void SetDefaultCurByPayUnit()
        { 
            //非供应商客户无需重置币种
            if (!StringUtils.EqualsIgnoreCase(this.PayUnitType, "BD_Supplier") &&
                !StringUtils.EqualsIgnoreCase(this.PayUnitType, "BD_Customer"))
            {
                // Any pay unit type other than supplier or customer keeps the current bill
                // currency.
                return;
            }

            long contactUnitId = this.View.Model.GetBaseDataID("FPAYUNIT");
            //付款往来单位为空时
            if (contactUnitId <= 0)
            {
                return;
            }

            // The full unit record is loaded through the form metadata named by the unit type, so
            // the same code serves both suppliers and customers.
            FormMetadata metaData = MetaDataServiceHelper.GetFormMetaData(Context, this.PayUnitType);
            DynamicObject settleUnitObject = BusinessDataServiceHelper.LoadSingle(Context
                , contactUnitId
                , metaData.BusinessInfo.GetDynamicObjectType());
            if (ObjectUtils.IsNullOrEmpty(settleUnitObject))
            {
                return;
            }

            // Suppliers take the pay currency of their first finance row, and customers take
            // TRADINGCURRID_ID straight from the record. A result of 0, as with a missing finance
            // row or a null currency, leaves FCURRENCYID unchanged.
            long contactUnitCurDefult = 0;
            if (StringUtils.EqualsIgnoreCase(this.PayUnitType, "BD_Supplier"))
            {
                DynamicObjectCollection supplierFinance = settleUnitObject["SupplierFinance"] as DynamicObjectCollection;
                if (supplierFinance != null && supplierFinance.Count > 0)
                {
                    contactUnitCurDefult = Convert.ToInt64(supplierFinance[0]["PayCurrencyId_Id"]);
                }
            }
            else
            {
                contactUnitCurDefult = Convert.ToInt64(settleUnitObject["TRADINGCURRID_ID"]);
            }

            if (contactUnitCurDefult > 0)
            {
                this.View.Model.SetValue("FCURRENCYID", contactUnitCurDefult);
                this.View.UpdateView("FCURRENCYID");
            }
        }

        /// <summary>
        /// 重写打开界面事件
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            // The feature check is made before the multi-org test, so it applies in single-org
            // contexts too.
            base.PreOpenForm(e);
            //检查是否存在出纳功能权限，不存在，提示无权限，不允许访问 
            FeatureVerifier.CheckFeature(e.Context, "SC");

            //非多组织环境下，不作控制
            if (!e.Context.IsMultiOrg)
            {
                return;
            }

            // Checks whether any org has a cashier start date. Only opening in add-new mode is
            // cancelled when none does; view and edit still open.
            bool exists = CommonServiceHelper.IsExistOrgHadBeenStartedDate(e.Context, "CN", 0, "CNStartDate");
            if (!exists && e.OpenParameter.Status.Equals(OperationStatus.ADDNEW))
            {
                string strMsg = ResManager.LoadKDString("出纳管理系统中没有组织设置启用，不能进行业务操作，请在出纳管理启用日期中启用！", "003851000011896", SubSystemType.FIN);
                e.CancelMessage = strMsg; // 提示失败原因，解释
                e.Cancel = true; // 取消加载UI
            }
        }

        /// <summary>
        /// 获取已经启用的组织
        /// </summary>
        /// <param name="listFilter"></param>
        /// <returns></returns>
        protected string GetStartedOrgFilter(string listFilter)
        {
            // Builds an IN list of the org ids that have a cashier start date. Example: ids 1 and
            // 5 give "FORGID in (1,5)".
            string orgFilter = string.Empty;
            // 取出已经启用过的组织
            List<long> orgIds = CommonServiceHelper.GetOrgsWithStartDate(Context, "CN", "CNStartDate");
            // With no started org, the condition "1 = 2" matches no row, so the lookup lists
            // nothing rather than everything.
            if (orgIds.Count <= 0)
            {
                // 无启用过出纳管理的组织
                orgFilter = " 1 = 2 ";
            }
            else
            {
                orgFilter = string.Format("FORGID in ({0})", string.Join(",", orgIds));
            }

            // A blank incoming filter is replaced outright; otherwise the org condition is
            // appended with AND.
            if (string.IsNullOrWhiteSpace(listFilter))
            {
                return orgFilter;
            }
            else
            {
                return listFilter + " AND " + orgFilter;
            }
        }

        /// <summary>
        /// 获取核销单据F7过滤条件：按核销单据不同选择不同过滤
        /// </summary>
        /// <param name="srcFilter"></param>
        /// <param name="rowIndex"></param>
        /// <returns></returns>
        protected string GetBillFilter(string srcFilter, int rowIndex)
        {
            // An extra filter is added only when the row's settlement type has a TYPE property
            // equal to 3. A missing type or any other TYPE returns the incoming filter unchanged.
            DynamicObject settleTypeObj
                = this.View.Model.GetValue("FSETTLETYPEID", rowIndex) as DynamicObject;
            if (settleTypeObj == null
                || !settleTypeObj.DynamicObjectType.Properties.Contains("TYPE"))
            {
                return srcFilter;
            }

            if (Convert.ToInt32(settleTypeObj["TYPE"]) != 3)
            {
                return srcFilter;
            }

            // Settlement type id 9 selects the filter built through refund bills. Every other
            // type-3 id selects the receivable bill filter.
            if (Convert.ToInt64(settleTypeObj["ID"]) == 9)
            {
                return GetFilterBillRec(srcFilter);
            }
            else
            {
                return GetARBillFilter(srcFilter);
            }
        }

        /// <summary>
        /// 获取应收单核销单据的过滤条件：当前收款结算单的币别，结算状态为未结算或者部分结算，单据的剩余金额（本位币）大于0，
        /// </summary>
        /// <param name="srcFilter"></param>
        /// <returns></returns>
        protected virtual string GetARBillFilter(string srcFilter)
        {
            // Requires a settle status other than '2' and a positive FPARLEFTAMOUNTFOR. Each later
            // condition is added only when its header field is set, so a sparsely filled header
            // gives a broader filter.
            StringBuilder strBill = new StringBuilder();
            strBill.Append(string.Format(" FSETTLESTATUS<>'{0}' AND FPARLEFTAMOUNTFOR > 0"
                               , 2));
            long currentID = Model.GetBaseDataID("FCURRENCYID");
            if (currentID > 0)
            {
                strBill.AppendFormat(" AND FCURRENCYID = '{0}' ", currentID);
            }
            string unitType = Convert.ToString(this.View.Model.GetValue("FPAYUNITTYPE"));
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(unitType))
            {
                // Single quotes in the unit type are doubled before it is embedded in the SQL
                // string literal.
                strBill.AppendFormat(" AND FCONTACTUNITTYPE = '{0}' ", unitType.Replace("'", "''"));
            }
            long unitID = Model.GetBaseDataID("FPAYUNIT");
            if (unitID > 0)
            {
                strBill.AppendFormat(" AND FCONTACTUNIT = {0}", unitID);
            }
            long fundsOrgID = Model.GetBaseDataID("FFundsOrgID");
            if (fundsOrgID > 0)
            {
                // A single funds org id must match both the pay org and the settle org of each
                // candidate bill.
                strBill.AppendFormat(" AND FPAYORGID = {0} AND FSETTLEORGID = {0} ", fundsOrgID);
            }
            // Joins the filters like GetStartedOrgFilter, except that here a whitespace-only
            // incoming filter counts as non-empty and gets the AND appended.
            if (string.IsNullOrEmpty(srcFilter))
            {
                return strBill.ToString();
            }
            else
            {
                return srcFilter + " AND " + strBill.ToString();
            }
        }

        /// <summary>
        /// 获取预收核销单据的过滤条件：客户预收且非红冲的单据，单据的结算状态为已结算，单据的币别与当前单据所属的币别一致，且当前单据的剩余结算金额（本位币）大于0；
        /// </summary>
        /// <param name="srcFilter"></param>
        /// <returns></returns>
        protected virtual string GetFilterBillRec(string srcFilter)
        {
            StringBuilder strBill = new StringBuilder();
            // Candidates need a settle status of '3' and '0' in both FISTRUST and FISPLEDGE. The
            // currency and funds org conditions then follow as in GetARBillFilter.
            strBill.Append(string.Format(" FSETTLESTATUS in ('{0}') AND FISTRUST='0' AND FISPLEDGE='0'  ", 3));
            long currentID = Model.GetBaseDataID("FCURRENCYID");
            if (currentID > 0)
            {
                strBill.AppendFormat(" AND FCURRENCYID = '{0}' ", currentID);
            }
            long fundsOrgID = Model.GetBaseDataID("FFundsOrgID");
            if (fundsOrgID > 0)
            {
                strBill.AppendFormat(" AND FPAYORGID = {0} AND FSETTLEORGID = {0} ", fundsOrgID);
            }
            // Candidates are further limited to the bill ids reached through matching refund
            // bills. When there are none, the clause "1=2" empties the list.
            var refundFids = this.GetBillRecFIDByBillSettle();
            if (refundFids == null || refundFids.Count <= 0)
            {
                strBill.Append(" AND 1=2");
            }
            else
            {
                // Example: refund entries pointing to ids 11 and 12 add " AND FBILLID IN (11,12)".
                strBill.AppendFormat(" AND FBILLID IN ({0})", string.Join(",", refundFids));
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(srcFilter))
            {
                return strBill.ToString();
            }
            else
            {
                return srcFilter + " AND " + strBill.ToString();
            }
        }

        /// <summary>
        /// 创建方式为新建的操作
        /// </summary>
        protected virtual void ActionAfterCreateNewData()
        {
            // Reads the cashier start date parameter for the default funds org. An empty result
            // clears FFundsOrgID, so account defaults later query with no org.
            long fundsOrgID = this.Model.GetBaseDataID("FFundsOrgID");
            string cnStartDate = CommonServiceHelper.GetParamterByCtgOrgAcct(this.Context, "CN", 0, fundsOrgID, "CNStartDate");
            if (cnStartDate.Length <= 0)
            {
                // 资金核算组织没有出纳管理启用日期，则不设置默认值
                this.Model.SetValue("FFundsOrgID", null);
            }
        }

        /// <summary>
        /// 分录设置结算方式和资金账户
        /// </summary>
        protected void SetEntrySettleTypeAndAccount()
        {            
            // Walks every existing detail row and applies the settlement type and account
            // defaults. Null row objects are skipped, and an empty entry returns at once.
            Entity detailEntity = this.View.BusinessInfo.GetEntity("FRECEIVESETTLEBILLENTRY");
            DynamicObjectCollection detailCol = this.Model.GetEntityDataObject(detailEntity);
            if (detailCol == null || detailCol.Count() < 1)
            {
                return;
            }
            for (int i = 0; i < detailCol.Count; i++)
            {
                DynamicObject drow = detailCol[i];
                if (drow == null)
                {
                    continue;
                }
                this.SetEntrySettleTypeAndAccount(i);
            }
        }

        /// <summary>
        /// 设置指定分录行的结算方式和资金账户
        /// </summary>
        /// <param name="rowIndex"></param>
        protected void SetEntrySettleTypeAndAccount(int rowIndex)
        {
            //设置默认的结算方式
            long settleTypeId = Model.GetBaseDataID("FSETTLETYPEID", rowIndex);
            // A row that already has a settlement type keeps it; only empty rows get the default.
            if (settleTypeId <= 0)
            {
                this.SetDefaultFSettleTypeIdValue(rowIndex);
            }

            //设置缺省账户
            DynamicObject settleTypeDyObj = this.View.Model.GetValue("FSETTLETYPEID", rowIndex) as DynamicObject;
            // The type is reread after any default is set, so the account default uses the new
            // value. A row still without a type is stopped by the null check in
            // SetDefaultAccountId.
            this.SetDefaultAccountId(settleTypeDyObj, rowIndex);
        }

        /// <summary>
        /// 收款结算单新增行后事件：设置分录的结算方式、资金账户及往来银行账户
        /// </summary>
        /// <param name="rowIndex"></param>
        protected virtual void AfterCreateEntryRow(int rowIndex)
        {
            //设置分录结算方式+资金账户
            this.SetEntrySettleTypeAndAccount(rowIndex);
            //设置银行账户
            this.SetAccountByBizType(rowIndex);
        }

        /// <summary>
        /// <para>根据付款单位设置银行账户信息</para>
        /// </summary>
        /// <param name="rowIndex"></param>
        protected void SetAccountByBizType(int rowIndex)
        {
            DynamicObject bankInfo;
            long settleTypeId = 0;
            // This runs after SetEntrySettleTypeAndAccount on new detail rows, so a pay-unit
            // default settlement type overrides the generic default chosen there.
            bool getSuccess = this.GetSettleTypeAndAccountByBizType(out settleTypeId, out bankInfo);
         
            //预授权时，设置付款用途不清空
            var settleType = this.View.Model.GetValue("FSETTLETYPEID", rowIndex) as DynamicObject;
            // Uses the same replacement rule as SetDefaultBankInfoAndSettleTypeByPayUnit, but for
            // a single row: a found default replaces the type unless the row's TYPE is "3".
            if (settleTypeId > 0
                && (settleType != null && settleType["TYPE"].ToString() != "3" ||
                    settleType == null))
            {
                this.View.Model.SetItemValueByID("FSETTLETYPEID", settleTypeId, rowIndex);
                View.UpdateView("FSETTLETYPEID", rowIndex);
            }
                
            if (getSuccess)
            {
                this.UpdateAccountByBizType(bankInfo, rowIndex); 
            }              
        }

        /// <summary>
        /// Writes the same fields as UpdateBankInfo, but refreshes whole columns through UpdateView
        /// without a row index. Being public and virtual, it can be replaced by subclasses.
        /// </summary>
        public virtual void UpdateAccountByBizType(DynamicObject bankInfo, int i)
        {
            if (ObjectUtils.IsNullOrEmpty(bankInfo))
            {            
                this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", null, i);
                this.View.Model.SetValue("FOPPOSITECCOUNTNAME", null, i);
                this.View.Model.SetValue("FOPPOSITEBANKNAME", null, i);
                View.UpdateView("FOPPOSITEBANKACCOUNT");
                View.UpdateView("FOPPOSITECCOUNTNAME");
                View.UpdateView("FOPPOSITEBANKNAME");
            }
            else
            {          
                string payUnitType = this.View.Model.GetValue("FPAYUNITTYPE").ToString();
                if (StringUtils.EqualsIgnoreCase(payUnitType, "BD_Supplier"))
                {
                    this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", Convert.ToString(bankInfo["BankCode"]), i);
                    this.View.Model.SetValue("FOPPOSITECCOUNTNAME", Convert.ToString(bankInfo["BankHolder"]), i);
                    this.View.Model.SetValue("FOPPOSITEBANKNAME", Convert.ToString(bankInfo["OpenBankName"]), i);
                }
                else if (StringUtils.EqualsIgnoreCase(payUnitType, "BD_Customer"))
                {
                    this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", Convert.ToString(bankInfo["BANKCODE"]), i);
                    this.View.Model.SetValue("FOPPOSITECCOUNTNAME", Convert.ToString(bankInfo["ACCOUNTNAME"]), i);
                    this.View.Model.SetValue("FOPPOSITEBANKNAME", Convert.ToString(bankInfo["OPENBANKNAME"]), i);
                }
                else if (StringUtils.EqualsIgnoreCase(payUnitType, "BD_Empinfo"))
                {
                    this.View.Model.SetValue("FOPPOSITEBANKACCOUNT", Convert.ToString(bankInfo["BankCode"]), i);
                    this.View.Model.SetValue("FOPPOSITECCOUNTNAME", Convert.ToString(bankInfo["BankHolder"]), i);
                    this.View.Model.SetValue("FOPPOSITEBANKNAME", Convert.ToString(bankInfo["OpenBankName"]), i);
                }

                View.UpdateView("FOPPOSITEBANKACCOUNT");
                View.UpdateView("FOPPOSITECCOUNTNAME");
                View.UpdateView("FOPPOSITEBANKNAME");
            }
             
        }

        /// <summary>
        /// 根据付款往来单位取缺省的结算方式和银行账户
        /// </summary>
        /// <param name="settleTypeId"></param>
        /// <param name="bankInfo"></param>
        /// <returns></returns>
        private bool GetSettleTypeAndAccountByBizType(out long settleTypeId, out DynamicObject bankInfo)
        {
            // Returns false with settleTypeId 0 and bankInfo null in three cases: the pay unit
            // type is not supplier, customer or employee, no unit is chosen, or its record cannot
            // be loaded.
            bool getSuccess = false;
            settleTypeId = 0;
            bankInfo = null;

            string payUnitType = this.View.Model.GetValue("FPAYUNITTYPE").ToString();
            long payUnitId = Model.GetBaseDataID("FPAYUNIT");

            if (!StringUtils.EqualsIgnoreCase(payUnitType, "BD_Supplier") 
                && !StringUtils.EqualsIgnoreCase(payUnitType, "BD_Customer") 
                && !StringUtils.EqualsIgnoreCase(payUnitType, "BD_Empinfo"))
            {
                return getSuccess;
            }
            if (payUnitId <= 0)
            {
                return getSuccess;
            }

            // Loads the pay unit's full record using the metadata of the form named by its type.
            FormMetadata payUnitMetaData = MetaDataServiceHelper.GetFormMetaData(Context, payUnitType);
            DynamicObject contactUnitObject = BusinessDataServiceHelper.LoadSingle(Context, payUnitId, payUnitMetaData.BusinessInfo.GetDynamicObjectType());
            if (ObjectUtils.IsNullOrEmpty(contactUnitObject))
            {
                return getSuccess;
            }
            // SettleTypeAndAccount reads the defaults from the loaded unit record. Its return
            // value and ref outputs are passed straight back to the caller.
            var settleTypeAndAccount = new SettleTypeAndAccount(payUnitType, contactUnitObject);
            return settleTypeAndAccount.GetSettleTypeAndAccountByBizType(ref settleTypeId, ref bankInfo);                      
        }

        /// <summary>
        /// 收款结算单结算方式分录新建行后：设置往来单位类型（付款往来单位类型）、往来单位（付款往来单位）、结算方式、结算币别（为空时取单据的币别）
        /// </summary>
        /// <param name="rowIndex"></param>
        protected virtual void AfterCreateSettleEntryRow(int rowIndex)
        {
            // The settle row copies the header pay unit type and unit as its contact unit, then
            // sets a fixed settlement type id.
            this.View.Model.SetValue("FCONTACTUNITTYPE", this.View.Model.GetValue("FPAYUNITTYPE"), rowIndex);
            this.View.Model.SetValue("FCONTACTUNIT", this.View.Model.GetValue("FPAYUNIT"), rowIndex);
            this.View.Model.SetItemValueByID("FSETTLETYPEID_S", 20604, rowIndex);
            //结算币别为空时，设置为单据的币别
            if (this.View.Model.GetBaseDataID("FSETTLECUR", rowIndex) == 0)
            {
                this.View.Model.SetItemValueByID("FSETTLECUR", Model.GetBaseDataID("FCURRENCYID"), rowIndex);
            }
        }

        /// <summary>
        /// 给收款结算单格式方式设置缺省值
        /// </summary>
        /// <param name="settleTypeDyObj">结算方式动态数据包</param>
        /// <param name="rowIndex">分录行下标</param>
        protected void SetDefaultAccountId(DynamicObject settleTypeDyObj, int rowIndex)
        {
            // A missing settlement type or a negative row index changes nothing.
            if (settleTypeDyObj == null || rowIndex < 0)
            {
                return;
            }

            // TYPE 2 gets an account default and opposite bank info, TYPE 1 gets a cash account
            // when none is set, and other types change nothing.
            int settleTypeType = Convert.ToInt32(settleTypeDyObj["TYPE"]);
            long bankaccountID = this.View.Model.GetBaseDataID("FACCOUNTID", rowIndex);
            // 按结算类别设置缺省账户
            if (settleTypeType == 2)
            {
                // Example of the mapping: category 19 gives 1 and 20 gives 2. Any other category
                // gives 0, and the account query then filters on account type '0'.
                DynamicObject bankaccount
                    = this.View.Model.GetValue<DynamicObject>("FACCOUNTID", rowIndex);
                // 结算类别对应的账户类型：现金=1、银行=2
                long accountType = Convert.ToInt64(settleTypeDyObj["SETTLECATEGORY"])
                                    == 19 ? 1
                                    : Convert.ToInt64(settleTypeDyObj["SETTLECATEGORY"])
                                    == 20 ? 2 : 0;
                // The account is reset when none is chosen or when
                // SCCommonFunction.CheckAcntMatchsettleCatgory rejects the current one for the
                // derived account type.
                bool isReInitBank = bankaccountID == 0
                                    || !SCCommonFunction.CheckAcntMatchsettleCatgory(bankaccount, accountType);
                if (isReInitBank)
                {
                    this.SetDefaultAccountId(rowIndex, accountType);
                }
            }

            // Opposite bank info is refreshed on every TYPE 2 pass, even when the existing account
            // was kept.
            if (settleTypeType == 2)
            {
                this.UpdatedBySettleTypeChanged(rowIndex);
            }
            else if(settleTypeType == 1
                && this.View.Model.GetValue<long>("FCASHACCOUNTID", rowIndex) == 0)
            {
                // The funds org is read from header row 0 as a long and passed to SetCashAccount,
                // with FCASHACCOUNTID as the target field key.
                long fundsOrgId = this.View.Model.GetValue<long>("FFundsOrgID", 0);
                SetCashAccount(fundsOrgId, rowIndex, "FCASHACCOUNTID");
            }
        }
        /// <summary>
        /// 处理缺省的结算方式
        /// </summary>
        /// <param name="row">分录下标</param>
        protected void SetDefaultFSettleTypeIdValue(int row)
        {
            // Fsettletypedata caches the default settlement types. The first call queries types
            // flagged default with document status 'C' and forbid status 'A', and later calls
            // reuse the first cached row without a query. When the query finds nothing, the cache
            // stays empty and the next call queries again.
            if (this.Fsettletypedata == null || this.Fsettletypedata.Count == 0)
            {
                //取缺省的结算方式
                QueryBuilderParemeter qbp = new QueryBuilderParemeter()
                {
                    FormId = "BD_SETTLETYPE",
                    SelectItems = SelectorItemInfo.CreateItems("FID"),
                    FilterClauseWihtKey = string.Format(@"FISDEFAULT='1' AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A'")
                };

                this.Fsettletypedata = QueryServiceHelper.GetDynamicObjectCollection(this.Context, qbp);
                if (this.Fsettletypedata.Count > 0)
                {
                    // When several types are flagged default, only the first returned is used.
                    this.View.Model.SetValue("FSETTLETYPEID", this.Fsettletypedata[0]["FID"], row);
                }
            }
            else
            {
                this.View.Model.SetValue("FSETTLETYPEID", this.Fsettletypedata[0]["FID"], row);
            }
        }


        /// <summary>
        /// 处理缺省的账户
        /// </summary>
        /// <param name="rowIndex">分录下标</param>
        /// <param name="faccounttype">账户类型编号(现金=1、银行=2)</param>
        protected void SetDefaultAccountId(int rowIndex, long faccounttype = 0)
        {
            // 查询缺省账户
            QueryBuilderParemeter qbp = new QueryBuilderParemeter()
            {
                FormId = "CN_BANKACNT",
                SelectItems = SelectorItemInfo.CreateItems("FBANKACNTID"),
                FilterClauseWihtKey = string.Format(@"FISDEFAULTBANK='1' AND FInOrOut <>'2' AND
                    FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FUSEORGID ={0}  AND
                    FACCOUNTTYPE ='{1}' ", this.View.Model.GetValue<long>("FFundsOrgID", 0), faccounttype)
            };

            // Queries default accounts of the funds org with the given account type, excluding
            // FInOrOut '2'. FAccountData is overwritten on every call, so it does not act as a
            // cache. An empty result clears FACCOUNTID; otherwise the first hit is used.
            this.FAccountData = QueryServiceHelper.GetDynamicObjectCollection(this.Context, qbp);
            if (this.FAccountData == null || this.FAccountData.Count == 0)
            {
                this.View.Model.SetValue("FACCOUNTID", null, rowIndex);
            }
            else
            {
                this.View.Model.SetValue("FACCOUNTID", FAccountData[0]["FBANKACNTID"], rowIndex);
            }
        }

        /// <summary>
        /// 查询满足条件的收款类退款单的收款结算单id
        /// </summary>
        /// <returns></returns>
        private List<long> GetBillRecFIDByBillSettle()
        {
            // Collects the BillRecId values from the refund entries linked to settle records that
            // match the header currency, funds org and pay unit. Returns null when no settle
            // record matches.
            List<long> billRecIds = new List<long>();

            #region 构造退款单过滤条件

            StringBuilder strBill = new StringBuilder();
            // The settle status must equal '3'. The pay unit is matched against FBEENDORSEDUNIT,
            // and its type against FBEENDORSEDUNITTYPE.
            strBill.Append(string.Format(" FSETTLESTATUS ='{0}' ", 3));
            long currentID = Model.GetBaseDataID("FCURRENCYID");
            if (currentID > 0)
            {
                strBill.AppendFormat(" AND FCURRENCYID = '{0}' ", currentID);
            }
            long fundsOrgID = Model.GetBaseDataID("FFundsOrgID");
            if (fundsOrgID > 0)
            {
                strBill.AppendFormat(" AND FPAYORGID = {0} ", fundsOrgID);
            }
            long unitID = Model.GetBaseDataID("FPAYUNIT");
            if (unitID > 0)
            {
                strBill.AppendFormat(" AND FBEENDORSEDUNIT = {0} ", unitID);
            }
            string unitType = Convert.ToString(View.Model.GetValue("FPAYUNITTYPE"));
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(unitType))
            {
                strBill.AppendFormat(" AND FBEENDORSEDUNITTYPE = '{0}' ", unitType.Replace("'", "''"));
            }

            #endregion

            var billRecChkField = new List<SelectorItemInfo>();
            billRecChkField.Add(new SelectorItemInfo("FBILLRECID"));
            billRecChkField.Add(new SelectorItemInfo("FRELATEDBILLID"));

            //通过结算表查询满足的退款单分录
            var qbp = new QueryBuilderParemeter
            {
                FormId = "CN_BILLRECSETTLE",
                FilterClauseWihtKey = strBill.ToString(),
                SelectItems = billRecChkField
            };

            // With no matching settle rows, null is returned; GetFilterBillRec treats null and an
            // empty list alike.
            DynamicObjectCollection objs = QueryServiceHelper.GetDynamicObjectCollection(Context, qbp);
            if (objs == null || objs.Count <= 0)
            {
                return null;
            }

            //将单据分录中的退款单id添加入集合
            List<object> refundList = objs.Select(p => p["FRELATEDBILLID"]).ToList();
            DynamicObject[] refundObjArr = SCCommonFunction.GetDynamicObjectArr(Context, refundList.ToArray(), "AR_REFUNDBILL");
            foreach (var item in refundObjArr)
            {
                var refundEntryList = item["BillRefundPayEntry"] as DynamicObjectCollection;
                foreach (var e in refundEntryList)
                {
                    // Each refund entry contributes its BillRecId_Id, and a null value converts to
                    // 0.
                    billRecIds.Add(Convert.ToInt64(e["BillRecId_Id"]));
                }
            }
            return billRecIds;
        }
        #region 转换
        /// <summary>
        /// 表单转换操作前事件（表单），可对转换传入的数据包进行修改
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void OnShowConvertOpForm(ShowConvertOpFormEventArgs e)
        {
            base.OnShowConvertOpForm(e);
            // Only the no-bill-to-build-bill conversion is altered. When present, AR_RECEIVEBILL
            // is moved to the front of the list assigned to e.Bills, and the other entries keep
            // their order.
            if(e.ConvertOperation == FormOperationEnum.NoBillToBuildBill)
            {
                // With no bills listed there is nothing to reorder.
                if (e.BillList == null || e.BillList.Count < 1)
                {
                    return;
                }
                List<ConvertBillElement> converList = new List<ConvertBillElement>();
                ConvertBillElement billTypeInfo = e.BillList.Find(f => { return StringUtils.EqualsIgnoreCase(f.FormID, "AR_RECEIVEBILL"); });
                // When no receive bill is listed, e.Bills is not assigned here at all.
                if (billTypeInfo != null)
                {
                    converList.Add(billTypeInfo);
                    e.BillList.Remove(billTypeInfo);

                    if (e.BillList == null || e.BillList.Count == 0)
                    {
                        e.Bills = converList;
                        return;
                    }

                    foreach (var bill in e.BillList)
                    {
                        converList.Add(bill);
                    }

                    e.Bills = converList;
                }
            }
        }
        #endregion

        /// <summary>
        /// 根据付款用途分录的结算组织更新结算本位币及汇率类型
        /// </summary>
        /// <param name="row"></param>
        protected void SetSetCurrencyAndExchangeType(int row)
        {
            // A row without a settle org keeps its current currency data and rate.
            long setOrg = Model.GetBaseDataID("FSETTLEORGID", row);
            if (setOrg < 1)
            {
                return ;
            }

            // The org's default currency and rate type feed FSETTLEMAINBOOKID and
            // FSETTLEEXCHANGETYPE. An empty lookup writes null into both.
            JSONObject mainCurrencyAndExRate = CommonServiceHelper.GetDefCurrencyAndExchangeTypeByBizOrgID(View.Context, setOrg);
            object mainBookId = null;
            object exchangeType = null;
            if (!ObjectUtils.IsNullOrEmpty(mainCurrencyAndExRate))
            {
                mainBookId = mainCurrencyAndExRate["FCyForID"];
                exchangeType = mainCurrencyAndExRate["FRateType"];
            }
            this.Model.SetValue("FSETTLEMAINBOOKID",mainBookId,row);
            this.Model.SetValue("FSETTLEEXCHANGETYPE" , exchangeType , row);
            //结算币种为空，设置为本位币别
            DynamicObject settleCur = this.Model.GetValue("FSETTLECUR", row) as DynamicObject;
            // Only an empty settle currency takes the main currency; a chosen currency is kept,
            // and the rate is recalculated either way.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(settleCur))
            {
                this.Model.SetValue("FSETTLECUR", mainBookId, row);
            }
            SetSetExchangeRate(row);
        }

        /// <summary>
        /// 根据付款用途分录的结算币别更新折算汇率
        /// </summary>
        /// <param name="row"></param>
        protected void SetSetExchangeRate(int row)
        {
            long fsettleCur = Model.GetBaseDataID("FSETTLECUR", row);
            long mainBookId = Model.GetBaseDataID("FSETTLEMAINBOOKID", row);
            long exchangeType = Model.GetBaseDataID("FSETTLEEXCHANGETYPE", row);

            // The rate is left unchanged until both the settle currency and the main currency are
            // set.
            if (mainBookId <= 0 || fsettleCur <= 0)
            {
                return;
            }
            // Equal currencies give a rate of 1 with no lookup. Example: a settle currency equal
            // to the main currency sets FSETTLERATE to 1.
            if (mainBookId == fsettleCur)
            {
                this.Model.SetValue("FSETTLERATE", 1, row);
                SetSetExchageScale(row);
            }
            else
            {
                // Different currencies need the bill date; without one, the rate is left as it is.
                // The lookup receives the settle currency, main currency, exchange type and date.
                DateTime? nullableDate = this.Model.GetValue(FDate) as DateTime?;
                if (nullableDate.HasValue)
                {
                    DateTime exchangeDate = nullableDate.Value;
                    decimal setExchageRate = CommonServiceHelper.GetExchangeBusRate(Context, fsettleCur, mainBookId, exchangeType, exchangeDate);
                    this.Model.SetValue("FSETTLERATE", setExchageRate, row);
                    SetSetExchageScale(row);
                }
            }


        }

        /// <summary>
        /// 设置分录行的结算汇率的精度
        /// </summary>
        /// <param name="row"></param>
        private void SetSetExchageScale(int row)
        {
            // 获取折算方式
            long exchageRateType = Model.GetBaseDataID("FSETTLEEXCHANGETYPE",row);
            //设置精度
            if (exchageRateType > 0)
            {
                //获取对应汇率类型的精度
                int decimalMaxNumber = CommonServiceHelper.GetExchangeRateTypeDecimal(Context, exchageRateType);
                //把该精度加入精度缓存
                DecimalFieldAppearance appearance = this.View.GetFieldEditor<FieldEditor>("FSETTLERATE", row).ControlAppearance as DecimalFieldAppearance;
                // The decimal count of the row's exchange type becomes the display scale of that
                // row's FSETTLERATE. A row without an exchange type keeps its existing scale.
                this.View.StyleManager.SetScale(appearance, (short)decimalMaxNumber);
                this.View.UpdateView("FSETTLERATE", row);
            }
            // Editability of FSETTLERATE is set from the org parameter on every call, even when
            // the row has no exchange type.
            ControlExchangeRateByPara(Model.GetBaseDataID(orgFieldKey), "FSETTLERATE");

        }
        #endregion
    }
}
