/*
 * Runs the edit form of the payment settlement bill. It is the gate on opening, fills defaults,
 * keeps dependent fields in step and serves the toolbar commands. On open it checks the feature
 * licence. In multi-org setups it also refuses to create a new bill when no organisation has a
 * cashier start date. New bills and new rows get a default settlement type and then a bank or cash
 * account that matches that type. DataChanged re-derives accounts, currency, exchange rate and
 * decimal scale when key fields change. Shared state is a lazily cached subsystem id and a cached
 * list of default settlement types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Bd;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.K3.FIN.Business.PlugIn.AbstractARAPPlugIn;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.PaySettleBill
{
    /// <summary>
    /// 类名: 付款结算单表单插件
    /// </summary>
    [Description("付款结算单表单插件")]
    public class PaySettleBillEdit : ScBillEditBase
    {
        /// <summary>
        /// 所属应用ID
        /// </summary>
        private string _SubSystemId = string.Empty;


	public PaySettleBillEdit()
	{
		
	}

        /// <summary>
        /// Cache of the default settlement type query used by Setdefaultfsettletypeidvalue. It is
        /// filled on the first call and reused while it holds at least one row. An empty result is
        /// stored too, so the query runs again on every later call until it returns something.
        /// </summary>
        private DynamicObjectCollection Fsettletypedata;

        protected DynamicObjectCollection entryInnerDetail
        {
            get;
            set;
        }

        /// <summary>
        /// 单据体分录行数
        /// </summary>
        public int BillMainDetailEntryRow
        {
            // Row count of the main detail entry, read live from the model on each access.
            // SetSettleTypeAndAccountByBizType uses it as its loop bound, so rows added during the
            // loop are included.
            get { return this.View.Model.GetEntryRowCount("FPAYSETTLEBILLENTRY"); }
        }

        /// <summary>
        /// 所属应用ID
        /// </summary>
        private string SubSystemId
        {
            get
            {
                // Lazy cache. A blank or whitespace-only value counts as not yet loaded. If the
                // open parameter has no subsystem id, the field stays empty and the open parameter
                // is read again on every access.
                if (string.IsNullOrWhiteSpace(_SubSystemId))
                {
                    if (string.IsNullOrWhiteSpace(this.View.OpenParameter.SubSystemId))
                    {
                        _SubSystemId = string.Empty;
                    }
                    else
                    {
                        _SubSystemId = this.View.OpenParameter.SubSystemId;
                    }
                }
                return _SubSystemId;
            }
        }

        #region  事件处理
        
        /// <summary>
        /// 检查出纳管理是否有组织启用
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            // The base handler runs first, then the feature check, so the check runs for
            // single-org contexts as well. The started-org check below is skipped for them.
            base.PreOpenForm(e);
            Kingdee.BOS.VerificationHelper.Verifiers.FeatureVerifier.CheckFeature(e.Context, "SC");


            if (!e.Context.IsMultiOrg)
            {
                return;
            }

            //出纳业务：校验现金相关的OrgId
            bool exists = CommonServiceHelper.IsExistOrgHadBeenStartedDate(e.Context, "CN", 0, "CNStartDate");

            // Only new bills are blocked. Setting Cancel with CancelMessage stops the form from
            // opening and shows the text. Bills opened for view or edit still open even when no
            // organisation has a cashier start date.
            if (!exists && e.OpenParameter.Status.Equals(OperationStatus.ADDNEW))
            {
                string tips = ResManager.LoadKDString("出纳管理系统中没有组织设置启用，不能进行业务操作，请在出纳管理启用日期中启用！", "003851000011896",Kingdee.BOS.Resource.SubSystemType.FIN);
                e.CancelMessage = tips;
                e.Cancel = true;
            }
 
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            // Clears the funds organisation if it is outside the started range before the rows are
            // defaulted. The cash-account branch below reads FFUNDSORGID, so this step must come
            // first.
            ActionAfterCreateNewData();

            Entity entry = this.View.BusinessInfo.GetEntity("FPAYSETTLEBILLENTRY");
            DynamicObjectCollection fEntityDatas = this.Model.GetEntityDataObject(entry);
            // A new bill with no detail rows gets no per-row defaults.
            if (fEntityDatas == null || fEntityDatas.Count <= 0)
            {
                return;
            }

            for (int i = 0; i < fEntityDatas.Count; i++)
            {
                // 设置结算方式的缺省值[单据中的结算方式对应的账户取单据本身结算方式设置]
                long perFsetId = Convert.ToInt64(fEntityDatas[i]["FSETTLETYPEID_id"]);
                if (perFsetId <= 0)
                {
                    // Tries to fill the default type. The id is checked again afterwards because
                    // the default query may find nothing, which leaves the row empty.
                    Setdefaultfsettletypeidvalue(i);
                    if (Convert.ToInt64(fEntityDatas[i]["FSETTLETYPEID_id"]) > 0)
                    {
                        DynamicObject dyFSettleType = fEntityDatas[i]["FSETTLETYPEID"] as DynamicObject;
                        long fsetType = Convert.ToInt64(dyFSettleType["TYPE"]);
                        // Only a settlement type whose TYPE is 2 gets a bank account, and only
                        // when the row has none yet. An account already on the row is kept.
                        if (fsetType == 2 && Convert.ToInt64(fEntityDatas[i]["FENTRYBANKACTID_id"]) == 0)
                        {
                            // Maps SETTLECATEGORY to the account type used as the FACCOUNTTYPE
                            // filter. 19 gives 1, 20 gives 2 and any other value gives 0. For
                            // example, a category of 20 searches for default accounts with
                            // FACCOUNTTYPE '2'.
                            long faccounttypeid = Convert.ToInt64(dyFSettleType["SETTLECATEGORY"]) == 19 ? 1 : Convert.ToInt64(dyFSettleType["SETTLECATEGORY"]) == 20? 2 : 0;
                            Setdefaultaccountidvalue(i, faccounttypeid);
                        }
                    }
                    
                }
                else
                {
                    // The row already has a type, so the account is derived from the existing type
                    // instead of the default one.
                    DynamicObject perSettleType = fEntityDatas[i]["FSETTLETYPEID"] as DynamicObject;
                    long perSetType = Convert.ToInt64(perSettleType["TYPE"]);
                    if (perSetType == 2 && Convert.ToInt64(fEntityDatas[i]["FENTRYBANKACTID_id"]) == 0)
                    {
                        long perFaccounttypeid = Convert.ToInt64(perSettleType["SETTLECATEGORY"]) == 19 ? 1 : Convert.ToInt64(perSettleType["SETTLECATEGORY"]) == 20 ? 2 : 0;
                        Setdefaultaccountidvalue(i, perFaccounttypeid);
                    }
                    else if (perSetType == 1 && this.Model.GetValue<long>("FENTRYCASHACTID", i, 0) == 0)
                    {
                        #region 现金账户
                        // 现金
                        long fundsOrgId = this.Model.GetValue<long>("FFUNDSORGID", 0, 0);
                        // The funds organisation is a header field, so row index 0 is used
                        // whichever detail row is being filled.
                        SetCashAccount(fundsOrgId, i, "FENTRYCASHACTID");
                        #endregion
                    }
                }
            }
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            // These account, bill and contact lookups return a single record, so multi-select is
            // turned off before the field-specific filters are applied.
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FENTRYBANKACTID")
                || StringUtils.EqualsIgnoreCase(e.FieldKey, "FENTRYCASHACTID")
                || StringUtils.EqualsIgnoreCase(e.FieldKey, "FBILLID")
                || StringUtils.EqualsIgnoreCase(e.FieldKey, "FRECEIVEBLEBILLID")
                || StringUtils.EqualsIgnoreCase(e.FieldKey, "FCONTACTUNIT"))
            {
                e.DynamicFormShowParameter.MultiSelect = false;
            }
            switch (e.FieldKey)
            {
                case "FFundsOrgID":
                    {
                        // 只显示已启用出纳的资金使用OrgId
                        e.ListFilterParameter.Filter = GetStartedOrgFilter(
                            StringUtils.JoinFilterString(e.ListFilterParameter.Filter, OrgsWithPermission(), "AND"));
                        break;
                    }
                // Both bill lookups share one filter builder. It uses the settlement type on the
                // row being edited, e.Row.
                case "FRECEIVEBLEBILLID":
                case "FBILLID":
                    {
                        e.ListFilterParameter.Filter = GetBillFilter(e.ListFilterParameter.Filter, e.Row);
                        break;
                    }
                case "FOPPOSITEBANKACCOUNT":
                    {
                        // 获取对方银行账号
                        GetOppositeBankAcc();
                        break;
                    }
                case "FRECTUNIT": //DM201410150016 增加已禁用状态的客户信息的过滤。
                    {
                        // Only customer contact units get the extra frozen-state condition. For
                        // other unit types the filter passes through unchanged.
                        e.ListFilterParameter.Filter = GetContactUnitFilterByFrozenState(e.ListFilterParameter.Filter);
                        break;
                    }
                case "FENTRYBANKACTID":
                    {
                        // The bank account list is narrowed using the row's data, through a filter
                        // builder in the base class.
                        e.ListFilterParameter.Filter = GetFaccountidFilter(e.ListFilterParameter.Filter, e.Row);
                        break;
                    }
                default:
                    break;
            }
        }

        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            // Two entities are handled: the main detail entry and the settlement entry
            // FPAYSETTLEENTRY, which is defaulted separately further down.
            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FPAYSETTLEBILLENTRY"))
            {
                // Runs first, so a settlement type taken from the contact unit wins. The generic
                // default below is used only if the row is still empty afterwards.
                SetSettleTypeAndAccountByNewRow(e.Row);

                // 设置结算方式的缺省值
                long settleTypeId = this.Model.GetBaseDataID("FSETTLETYPEID", e.Row);
                if (settleTypeId <= 0)
                {
                    Setdefaultfsettletypeidvalue(e.Row);
                }

                DynamicObject fsettleTypeDy = this.Model.GetValue<DynamicObject>("FSETTLETYPEID", e.Row, null);
                // The settlement type may still be empty here if neither the contact unit nor the
                // default query gave one. In that case the account is left alone.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fsettleTypeDy))
                {
                    long fsetType = Convert.ToInt64(fsettleTypeDy["TYPE"]);
                    long faccount = this.Model.GetBaseDataID("FENTRYBANKACTID", e.Row);
                    // Fills the default bank account only when the row has none and the type's
                    // TYPE is 2. The SETTLECATEGORY mapping is the same as in AfterCreateNewData.
                    if (faccount <= 0 && fsetType == 2)
                    {
                        long faccounttypeid = Convert.ToInt64(fsettleTypeDy["SETTLECATEGORY"]) == 19 ? 1 : Convert.ToInt64(fsettleTypeDy["SETTLECATEGORY"]) == 20 ? 2 : 0;
                        Setdefaultaccountidvalue(e.Row, faccounttypeid);
                    }

                }
            }

            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FPAYSETTLEENTRY"))
            {
                // 带出往来对象类型
                this.Model.SetValue("FCONTACTUNITTYPE", this.Model.GetValue("FRECTUNITTYPE"), e.Row);

                long fsettletypeId = this.Model.GetBaseDataID("FSETTLETYPEID_S", e.Row);
                if (fsettletypeId <= 0)
                {
                    // With no settlement type on the row, it falls back to the fixed settlement
                    // type id 20604.
                    this.Model.SetValue("FSETTLETYPEID_S", 20604, e.Row);
                }
                if (this.Model.GetBaseDataID("FPAYABLECUR", e.Row) == 0)
                {
                    // A new row with no payable currency takes the header currency from row 0.
                    this.Model.SetItemValueByID("FPAYABLECUR", this.Model.GetBaseDataID("FCURRENCYID", 0), e.Row);
                }
            }
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            string fieldKey = e.Field.Key;
            switch (fieldKey)
            {
                case "FSETTLEORGID":
                    {
                        // The contact unit is cleared only when the settlement organisation really
                        // changed. Currency and exchange type are re-derived on every change,
                        // including one where the old and new values are equal.
                        if (System.Convert.ToInt64(e.OldValue) != System.Convert.ToInt64(e.NewValue))
                        {
                            this.Model.SetValue("FCONTACTUNIT", 0, e.Row);
                        }
                        SetSetCurrencyAndExchangeType(e.Row);
                        break;
                    }
                case "FSETTLETYPEID":
                    {
                        // 结算方式或单位变动时，重新带出银行账号
                        DynamicObject fsettletype = this.Model.GetValue<DynamicObject>("FSETTLETYPEID", e.Row, null);
                        // Clearing the settlement type leaves the bank and cash accounts as they
                        // are.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fsettletype))
                        {
                            break;
                        }
                        long fsetType = Convert.ToInt64(fsettletype["TYPE"]);
                        long facountId = this.Model.GetBaseDataID("FENTRYBANKACTID", e.Row);
                        DynamicObject oldBankacct = this.Model.GetValue<DynamicObject>("FENTRYBANKACTID", e.Row, null);
                        if (fsetType == 2)
                        {
                            long faccounttypeid = Convert.ToInt64(fsettletype["SETTLECATEGORY"]) == 19 ? 1 : Convert.ToInt64(fsettletype["SETTLECATEGORY"]) == 20 ? 2 : 0;
                            // The bank account is re-picked when the row has none, or when the
                            // current account does not fit the mapped category. For example,
                            // switching to a type with SETTLECATEGORY 19 replaces an account that
                            // fails the check for account type 1. An account that passes the check
                            // is kept.
                            bool isReInitBank = facountId == 0 || !SCCommonFunction.CheckAcntMatchsettleCatgory(oldBankacct, faccounttypeid);

                            if (!isReInitBank)
                            {
                                break;
                            }
                            Setdefaultaccountidvalue(e.Row, faccounttypeid);
                        }
                        else if (fsetType == 1)
                        {
                            #region 现金付款-->自动带出账户
                            // An existing cash account is never overwritten. Only an empty one is
                            // filled from the header funds organisation.
                            long cashactId = this.Model.GetValue<long>("FENTRYCASHACTID", e.Row, 0L);
                            if (cashactId != 0)
                            {
                                break;
                            }
                            // 现金资金使用组织
                            long fundsOrgId = this.Model.GetValue<long>("FFUNDSORGID", 0, 0L);
                            SetCashAccount(fundsOrgId, e.Row, "FENTRYCASHACTID");
                            #endregion
                        }
                        break;
                    }
                case "FRECTUNIT":
                    {
                        // 带出银行账号、结算方式值
                        SetSettleTypeAndAccountByBizType();
                        // 往来单位变化时，币别是否带出往来单位币别
                        SetCurrencyByContactUnit();
                        //付款金额的精度带出往来单位
                        SetExchangeRateScale();
                        break;
                    }
                case "FPAYABLECUR":
                    {
                        // 应付币别变化时，重取汇率等字段   
                        SetSetExchangeRate(e.Row);
                        break;
                    }
                case "FDATE":
                    {
                        // 单据日期变化时，重新取分录实收金额汇率信息   
                        int entryCount = this.Model.GetEntryRowCount("FPAYSETTLEENTRY");
                        for (int row = 0; row < entryCount; row++)
                        {
                            this.SetSetExchangeRate(row);
                        }                      
                        break;
                    }

                default:
                    break;
            }
        }

        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            base.EntryBarItemClick(e);
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryAcntBalance"))
            {
                // The balance query works on the row that is currently selected in the main entry.
                QueryBankBalance();
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Runs after the base binding, so copied values can raise their rules before the
            // scales are set. It only acts when the bill was created by Draw.
            RaiseChangeDataAfterCopyData();
            //付款金额的精度带出往来单位
            SetExchangeRateScale();
            //应付金额汇率精度控制
            int entryCount = this.Model.GetEntryRowCount("FPAYSETTLEENTRY");            
            // Each settlement row gets its own rate scale, because each row can carry a different
            // exchange type.
            for (int row = 0; row < entryCount; row++)
            {
                SetSetExchageScale(row);
            }
        }
	
	    public override void BeforeDeleteRow(BeforeDeleteRowEventArgs e)
        {
            base.BeforeDeleteRow(e);
            switch (e.EntityKey.ToUpper())
            {
                case "FPAYSETTLEENTRY":
                    {
                        // 分录行下推后，不允许删除。
                        object pkId = this.View.Model.GetEntryPKValue("FPAYSETTLEENTRY", e.Row);
                        // A row with no primary key has never been saved and cannot have been
                        // pushed, so it is deleted without the query.
                        if (pkId.Long2Int() == 0)
                        { break; }
                        QueryBuilderParemeter paramet = new QueryBuilderParemeter();
                        paramet.FormId = "SC_PAYSETTLEBILL";
                        paramet.SelectItems = new List<SelectorItemInfo>()
                        {
                            new SelectorItemInfo("FPAYSETTLEENTRY_FEntryID"),
                            new SelectorItemInfo("FSETTLERELATAMOUNT")
                        };
                        // Looks up the saved related amount for this one entry id. The inner join
                        // means a row missing from the database returns no data and is allowed to
                        // go.
                        paramet.FilterClauseWihtKey = string.Format("FPAYSETTLEENTRY_FEntryID = {0}", pkId.Long2Int());
                        paramet.DefaultJoinOption = QueryBuilderParemeter.JoinOption.InnerJoin;
                        DynamicObjectCollection queryDatas = QueryServiceHelper.GetDynamicObjectCollection(this.Context, paramet, null);
                        // Only a related amount greater than zero blocks the deletion. A zero or
                        // empty amount lets the row be removed.
                        if (queryDatas != null && queryDatas.Count > 0 && Convert.ToDecimal(queryDatas[0]["FSETTLERELATAMOUNT"]) > 0)
                        {
                            this.View.ShowMessage(ResManager.LoadKDString("该分录已下推过，不允许删除!", "0031140000023843", Kingdee.BOS.Resource.SubSystemType.FIN));
                            e.Cancel = true;
                        }

                        break;
                    }
                default:
                    break;
            }
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);

            // After any of the three push commands, the contact and amount fields of the
            // settlement entry are disabled on the open view. The entry grid is then refreshed so
            // the locked state shows.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbSplitButton")
                || StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbPushPayBill")
                || StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbPushRecFund"))
            {
                // 付款结算单已通过付款申请/其他应付单下推生成付款单、收款单的，付款结算单的往来和金额等 字段不允许修改。
                this.View.GetControl("FSETTLEORGID").Enabled = false;
                this.View.GetControl("FCONTACTUNITTYPE").Enabled = false;
                this.View.GetControl("FCONTACTUNIT").Enabled = false;
                this.View.GetControl("FSETTLETYPEID_S").Enabled = false;
                this.View.GetControl("FSETTLEAMOUNT").Enabled = false;
                this.View.GetControl("FCOMMENT").Enabled = false;
                this.View.GetControl("FPAYAMOUNTFOR").Enabled = false;
                this.View.UpdateView("FPAYSETTLEENTRY");
            }
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryBlend"))
            {
                OpenBlendRecordDetails();
            } 
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryBill"))
            {
                OpenUsedBillList();
            }
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {                                     
            base.BarItemClick(e);

            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryReceiptBill"))
            {
                // Opens the receipt view through the shared helper with this view.
                BaseFunction.ShowReceiptBill(this.View);
            }
        }
        #endregion

        #region 实现接口
        /// <summary>
        /// 查询银行余额
        /// </summary>
        public virtual void QueryBankBalance()
        {
            int entryRow = this.Model.GetEntryCurrentRowIndex("FPAYSETTLEBILLENTRY");
            // The current row's bank account. An empty account means either no row is selected or
            // the row has no account, and both get the same message.
            DynamicObject fentrybankactid = this.Model.GetValue("FENTRYBANKACTID", entryRow) as DynamicObject;
            if (fentrybankactid == null)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请定位到具体的银行账号分录行，才能查询银行账号余额", "0031140000023844", Kingdee.BOS.Resource.SubSystemType.FIN));
                return;
            }
            // The balance is always looked up in the header currency. The bank account's own
            // currency is not used.
            long currencyId = this.Model.GetBaseDataID("FCURRENCYID", 0);
            if (currencyId <= 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请选择币别", "0031140000023845", Kingdee.BOS.Resource.SubSystemType.FIN));
                return;
            }
            DynamicObject dyCurrency = this.Model.GetValue("FCURRENCYID") as DynamicObject;
            string acctNumber = Convert.ToString(fentrybankactid["Number"]);
            decimal balance = 0;

            // 如果是银企直连银行账户
            if (Convert.ToBoolean(fentrybankactid["FIsSupBank"]))
            {
                // get 币别代码
                QueryBuilderParemeter param = new QueryBuilderParemeter()
                {
                    FormId = "BD_Currency",
                    SelectItems = SelectorItemInfo.CreateItems("FCode"),
                    FilterClauseWihtKey = "FCURRENCYID=" + currencyId
                };
                DynamicObjectCollection queryData = QueryServiceHelper.GetDynamicObjectCollection(this.Context, param, null);

                // 查询账号余额
                Dictionary<string, List<string>> queryDict = new Dictionary<string, List<string>>();
                // The request is keyed by currency code and holds a single account number, and the
                // first row of the currency query supplies the code.
                queryDict.Add(Convert.ToString(queryData[0]["FCode"]), new List<string>() { acctNumber });
                List<K3.FIN.Core.Object.WB.BalanceQueryResult> queryResult =
                    WBOpenServiceHelper.QueryBalanceForBankAcct(this.Context, queryDict);
                if (queryResult != null && queryResult.Count > 0)
                {
                    // Takes the first result whose account number matches. If none matches, the
                    // balance stays 0 and 0 is shown.
                    if (queryResult.Any(o => o.AccNo == acctNumber))
                    {
                        balance = Convert.ToDecimal(queryResult.Where(o => o.AccNo == acctNumber).FirstOrDefault().CurrentBalance);
                    }
                }
            }
            else    // 非银企直连
            {
                long acctId = Convert.ToInt64(fentrybankactid["ID"]);
                long fOrgId = this.Model.GetBaseDataID("FFUNDSORGID", 0);
                // The stored balance is looked up for the header funds organisation and the
                // account id. It returns rows per currency, and the first row in the header
                // currency gives FAmount.
                DynamicObjectCollection queryData = CNOpenServiceHelper.GetBankAccountBalance(this.Context, fOrgId, acctId);
                if (queryData != null && queryData.Count > 0)
                {
                    if (queryData.Any(o => Convert.ToInt64(o["FCURRENCYID"]) == currencyId))
                    {
                        balance = queryData.FirstOrDefault(o => Convert.ToInt64(o["FCURRENCYID"]) == currencyId).GetValue<decimal>("FAmount");
                    }
                }
            }

            // The currency comes from the header currency object's Sysmbol field. For example,
            // symbol "$" with balance 1500 gives "账户余额： $, 1500".
            this.View.ShowMessage(
                string.Format(ResManager.LoadKDString("账户余额： {0}, {1}  ", "0031140000023846", Kingdee.BOS.Resource.SubSystemType.FIN), dyCurrency["Sysmbol"], balance));
        }
        #endregion

        #region 共通方法





        /// <summary>
        /// 过滤条件已启用出纳的资金使用组织
        /// </summary>
        /// <param name="listFilter"></param>
        /// <returns></returns>
        protected string GetStartedOrgFilter(string listFilter)
        {
            string orgFilter = string.Empty;
            // Organisations whose cashier module has a start date. The result is turned into an IN
            // list on FORGID.
            List<long> startedOrgIds = CommonServiceHelper.GetOrgsWithStartDate(this.Context, "CN", "CNStartDate", 0);
            if (startedOrgIds.Count <= 0)
            {
                // With no started organisations, the predicate 1 = 2 is always false, so the
                // lookup shows no rows instead of every row.
                orgFilter = " 1 = 2 ";
            }
            else
            {
                // For example, started ids 100001 and 100002 give "FORGID in (100001,100002)",
                // which the caller's filter is then joined with using AND.
                orgFilter = string.Format("FORGID in ({0})", string.Join(",", startedOrgIds));
            }
            if (string.IsNullOrWhiteSpace(listFilter))
            {
                return orgFilter;
            }
            // An incoming filter is kept and the org condition is appended with AND. A blank
            // incoming filter returns the org condition alone.
            return listFilter + " AND " + orgFilter;
        }

        /// <summary>
        /// 新建单据时做一些后续动作
        /// </summary>
        protected void ActionAfterCreateNewData()
        {
            // OrgID不在已经启用模块组织范围内【组织权限，去掉默认　BUG-14139】
            long fundOrgId = this.Model.GetBaseDataID("FFUNDSORGID", 0);
            //业务组织，“已分配给我，并已启用出纳系统”或“已分配给我，并已到启用日期”的“使用组织”；
            string settleOrgFilter = CommonServiceHelper.GetParamterByCtgOrgAcct(this.Context, 
                "CN",0,fundOrgId,
                "CNStartDate");
            // An empty result means the current funds organisation is not in the started range, so
            // the header field is cleared. Callers that fill accounts later then see no
            // organisation.
            if (settleOrgFilter.Length <= 0)
            {
                this.Model.SetValue("FFUNDSORGID", null);
                return;
            }
        }

        /// <summary>
        /// 默认结算账户 FIsdefaultbank FInorOut
        /// </summary>
        /// <param name="row"></param>
        protected void Setdefaultaccountidvalue(int row, long faccounttype = 0)
        {
            // Searches bank accounts flagged as default, with FInOrOut other than '1', document
            // status 'C' and forbid status 'A'. They must also belong to the header funds
            // organisation and have the account type given by the caller. For example, funds org
            // 100 with type 2 matches only accounts with FUSEORGID 100 and FACCOUNTTYPE '2'.
            QueryBuilderParemeter param = new QueryBuilderParemeter()
            {
                FormId = "CN_BANKACNT",
                SelectItems = SelectorItemInfo.CreateItems("FBANKACNTID"),
                FilterClauseWihtKey =
                    string.Format("FISDEFAULTBANK='1' AND FInOrOut <>'1' AND  FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FUSEORGID ={0} AND FACCOUNTTYPE ='{1}'",
                        this.Model.GetValue<long>("FFUNDSORGID", 0, 0L), faccounttype)
            };
            DynamicObjectCollection queryData =
                QueryServiceHelper.GetDynamicObjectCollection(this.Context, param, null);
            // When nothing matches, the row's bank account is cleared, so an account that does not
            // fit is not kept.
            if (queryData.Count == 0)
            {
                this.Model.SetValue("FENTRYBANKACTID", null, row);
                return;
            }
            // When several accounts match, the first returned row is used. The query sets no sort
            // order.
            this.Model.SetValue("FENTRYBANKACTID", queryData[0]["FBANKACNTID"], row);
        }

        protected void Setdefaultfsettletypeidvalue(int row)
        {
            // The query runs only while the cache is null or empty. After a non-empty result,
            // every row reuses the first default type without going to the database again.
            if (Fsettletypedata == null || Fsettletypedata.Count == 0)
            {
                QueryBuilderParemeter param = new QueryBuilderParemeter()
                {
                    FormId = "BD_SETTLETYPE",
                    SelectItems = SelectorItemInfo.CreateItems("FID"),
                    FilterClauseWihtKey =
                        string.Format("FISDEFAULT='1' AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' ")
                };
                Fsettletypedata = QueryServiceHelper.GetDynamicObjectCollection(this.Context, param, null);
                // An empty result leaves the row's settlement type as it was.
                if (Fsettletypedata.Count > 0)
                {
                    this.Model.SetValue("FSETTLETYPEID", Fsettletypedata[0]["FID"], row);
                }
            }
            else
            {
                this.Model.SetValue("FSETTLETYPEID", Fsettletypedata[0]["FID"], row);
            }
        }

        /// <summary>
        /// 获取单据
        /// </summary>
        /// <param name="srcFilter"></param>
        /// <param name="rowIndex">付款结算单分录行号</param>
        protected string GetBillFilter(string srcFilter, int rowIndex)
        {
            DynamicObject dynSettle = this.Model.GetValue("FSETTLETYPEID", rowIndex) as DynamicObject;
            // Without a settlement type, or one whose object has no TYPE property, the lookup's
            // own filter is returned unchanged.
            if (dynSettle == null || !dynSettle.DynamicObjectType.Properties.Contains("TYPE"))
            {
                return srcFilter;
            }
            // Only settlement types whose TYPE is 3 restrict the bill list. Any other type passes
            // the filter through.
            if (Convert.ToInt32(dynSettle["TYPE"]) != 3)
            {
                return srcFilter;
            }
            // The settlement type with id 9 uses the receivable-bill filter. Every other type with
            // TYPE 3 uses the payable-bill filter.
            if (Convert.ToInt64(dynSettle["ID"]) == 9)
            {
                return GetFilterBillRec(srcFilter);
            }
            return GetAPBillFilter(srcFilter);
        }

        /// <summary>
        /// 单据选择应收单时过滤
        /// </summary>
        /// <param name="srcFilter"></param>
        protected virtual string GetFilterBillRec(string srcFilter)
        {
            StringBuilder fStrBuilder = new StringBuilder();
            // Keeps bills whose settle status is Settled or PartSettled, with document status 'C'
            // and both FISTRUST and FISPLEDGE set to '0'.
            fStrBuilder.Append(string.Format(" FSETTLESTATUS in ('{0}','{1}') AND FDOCUMENTSTATUS='C' AND FISTRUST='0' AND FISPLEDGE='0'  ", (int)SettleStatus.Settled, (int)SettleStatus.PartSettled));
            long currencyId = this.Model.GetBaseDataID("FCURRENCYID", 0);
            if (currencyId > 0)
            {
                fStrBuilder.AppendFormat(" AND FCURRENCYID = '{0}' ", currencyId);
            }
            long fOrgId = this.Model.GetBaseDataID("FFUNDSORGID", 0);
            if (fOrgId > 0)
            {
                // Bills are also limited to those whose paying organisation equals this bill's
                // funds organisation, when one is set.
                fStrBuilder.AppendFormat(" AND FPAYORGID  = {0}  ", fOrgId); // 应收 付款方OrgId = 付款结算单单据 资金使用OrgId
            }
            // A blank incoming filter returns only the built conditions. Otherwise the two are
            // joined with AND.
            return ObjectUtils.IsNullOrEmptyOrWhiteSpace(srcFilter) ? fStrBuilder.ToString() : srcFilter + " AND " + fStrBuilder.ToString();
        }

        /// <summary>
        /// 单据选择应付单时过滤
        /// </summary>
        /// <param name="srcFilter"></param>
        protected virtual string GetAPBillFilter(string srcFilter)
        {
            StringBuilder fStrBuilder = new StringBuilder();
            // The base condition keeps payable bills whose settle status is not 2 and whose
            // remaining amount FPARLEFTAMOUNTFOR is above zero. Each later clause is added only
            // when its header value is set.
            fStrBuilder.Append(string.Format(" FSETTLESTATUS<>'{0}' AND FPARLEFTAMOUNTFOR > 0",
                2));
            long currencyId = this.Model.GetBaseDataID("FCURRENCYID", 0);
            if (currencyId > 0)
            {
                fStrBuilder.AppendFormat(" AND FCURRENCYID = '{0}' ", currencyId);
            }
            string rectUnitType = Convert.ToString(this.Model.GetValue("FRECTUNITTYPE"));
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(rectUnitType))
            {
                // Single quotes in the unit type are doubled before it goes into the quoted
                // literal.
                fStrBuilder.AppendFormat(" AND FCONTACTUNITTYPE = '{0}' ", rectUnitType.Replace("'", "''"));
            }
            long rectUnit = this.Model.GetBaseDataID("FRECTUNIT", 0);
            if (rectUnit > 0)
            {
                fStrBuilder.AppendFormat(" AND FCONTACTUNIT = {0}", rectUnit);
            }
            long fOrgId = this.Model.GetBaseDataID("FFUNDSORGID", 0);
            if (fOrgId > 0)
            {
                // The same funds organisation must be both the paying and the settling
                // organisation. For example, currency 1, BD_Supplier, unit 5 and org 100 give "...
                // AND FCURRENCYID = '1' AND FCONTACTUNITTYPE = 'BD_Supplier' AND FCONTACTUNIT = 5
                // AND FPAYORGID = 100 AND FSETTLEORGID=100".
                fStrBuilder.AppendFormat(" AND FPAYORGID  = {0} AND FSETTLEORGID={0} ", fOrgId); // 应收 付款方OrgId = 付款结算单单据 资金使用OrgId
            }
            return string.IsNullOrEmpty(srcFilter) ? fStrBuilder.ToString() : srcFilter + " AND " + fStrBuilder.ToString();
        }

        /// <summary>
        /// 从收付落账单带出的数据按业务类型带出结算方式与对方账户
        /// </summary>
        protected void SetSettleTypeAndAccountByBizType()
        {
            // Bills flagged FISFROMTRADEBANK keep their settlement types and counterpart accounts,
            // so changing the contact unit does not overwrite them.
            if (this.Model.GetValue<bool>("FISFROMTRADEBANK", 0, false))
            {
                return;
            }
            long settleTypeId = 0;
            DynamicObject bankInfo;
            // The contact unit is resolved once, and the result is applied to every main entry
            // row.
            bool getSuccess = GetSettleTypeAndAccountByBizType(out settleTypeId, out bankInfo);
            // 设置银行账号信息
            for (int i = 0; i < this.BillMainDetailEntryRow; i++)
            {
                DynamicObject dyFsettleType = this.Model.GetValue("FSETTLETYPEID", i) as DynamicObject;
                if (settleTypeId > 0)
                {
                    // The contact unit's settlement type is written to rows that have no type, and
                    // to rows whose TYPE is not 3. Rows with TYPE 3 keep their own type. The
                    // comparison is done on the string forms.
                    if ((dyFsettleType != null && dyFsettleType["TYPE"].ToString() != 3.ToString()) || dyFsettleType == null)
                    {
                        this.Model.SetValue("FSETTLETYPEID", settleTypeId, i);
                    }
                }
                // Bank data is applied only when the lookup reported success, so a failed lookup
                // leaves the existing counterpart fields as they are.
                if (getSuccess)
                {
                    UpdateAccountByBizType(bankInfo, i);
                }
            }
        }

        /// <summary>
        /// 根据业务类型更新账户
        /// </summary>
        /// <param name="bankInfo"></param>
        public virtual void UpdateAccountByBizType(DynamicObject bankInfo, int i)
        {
            // 银行账号
            string oppAccount = "FOPPOSITEBANKACCOUNT";
            // 开户名称
            string accountNme = "FOPPOSITECCOUNTNAME";
            // 开户行
            string bankName = "FOPPOSITEBANKNAME";
            //清空银行账号数据
            if (ObjectUtils.IsNullOrEmpty(bankInfo))
            {
                this.Model.SetValue(oppAccount, null, i);
                this.Model.SetValue(accountNme, null, i);
                this.Model.SetValue(bankName, null, i);
                //清空账户银行附加信息
                this.Model.SetValue("FSWIFTCODE", null, i);
                this.Model.SetValue("FBankTypeRec", null, i);
                this.Model.SetValue("FOpenAddressRec", null, i);
                this.Model.SetValue("FCNAPS", null, i);
                this.Model.SetValue("FNProvince", null, i);
                this.Model.SetValue("FNCity", null, i);
                this.Model.SetValue("FNDistrict", null, i);
                this.Model.SetValue("FCountry", null, i);
                this.Model.SetValue("FBankDetail", null, i);
                this.Model.SetValue("FDistrictCode", null, i);

                //更新界面
                this.View.UpdateView("FOPPOSITEBANKACCOUNT");
                this.View.UpdateView("FOPPOSITECCOUNTNAME");
                this.View.UpdateView("FOPPOSITEBANKNAME");
                //更新账户银行附加信息
                this.View.UpdateView("FBankTypeRec");
                this.View.UpdateView("FOpenAddressRec");
                this.View.UpdateView("FCNAPS");
                this.View.UpdateView("FNProvince");
                this.View.UpdateView("FNCity");
                this.View.UpdateView("FNDistrict");
                this.View.UpdateView("FCountry");
                this.View.UpdateView("FBankDetail");
                this.View.UpdateView("FDistrictCode");
                return;
            }
            // 往来单位类型
            string rectUnitType = this.Model.GetValue("FRECTUNITTYPE").ToString();
            // 当往来单位带出已维护的银行账号信息
            if (rectUnitType.EqualsIgnoreCase("BD_Supplier"))
            {
                this.Model.SetValue(oppAccount, Convert.ToString(bankInfo["BankCode"]), i);
                this.Model.SetValue(accountNme, Convert.ToString(bankInfo["BankHolder"]), i);
                this.Model.SetValue(bankName, Convert.ToString(bankInfo["OpenBankName"]), i);
                this.Model.SetValue("FSWIFTCODE", Convert.ToString(bankInfo["SWIFTCODE"]), i);
            }
            else if (rectUnitType.EqualsIgnoreCase("BD_Customer"))
            {
                this.Model.SetValue(oppAccount, Convert.ToString(bankInfo["BANKCODE"]), i);
                this.Model.SetValue(accountNme, Convert.ToString(bankInfo["ACCOUNTNAME"]), i);
                this.Model.SetValue(bankName, Convert.ToString(bankInfo["OPENBANKNAME"]), i);
            }
            else if (rectUnitType.EqualsIgnoreCase("BD_Empinfo"))
            {
                this.Model.SetValue(oppAccount, Convert.ToString(bankInfo["BankCode"]), i);
                this.Model.SetValue(accountNme, Convert.ToString(bankInfo["BankHolder"]), i);
                this.Model.SetValue(bankName, Convert.ToString(bankInfo["OpenBankName"]), i);
            }
            //设置银行账户附加信息
            this.Model.SetValue("FBankTypeRec", Convert.ToInt64(bankInfo["BankTypeRec_id"]), i);
            this.Model.SetValue("FOpenAddressRec", Convert.ToString(bankInfo["OpenAddressRec"]), i);
            this.Model.SetValue("FCNAPS", Convert.ToString(bankInfo["CnAps"]), i);
            // Region fields come from the linked bank detail object when one is present. Without
            // one they are all cleared, so values from a previous contact unit do not remain.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(bankInfo["BankDetail"]))
            {
                this.Model.SetValue("FNProvince", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["Province"]), i);
                this.Model.SetValue("FNCity", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["City"]), i);
                this.Model.SetValue("FNDistrict", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["District"]), i);
                this.Model.SetValue("FCountry", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["Country"]), i);
                this.Model.SetValue("FBankDetail", Convert.ToString(bankInfo["BankDetail" + "_id"]), i);
                this.Model.SetValue("FDistrictCode", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["DistrictCode"]), i);
            }
            else
            {
                this.Model.SetValue("FNProvince", null, i);
                this.Model.SetValue("FNCity", null, i);
                this.Model.SetValue("FNDistrict", null, i);
                this.Model.SetValue("FCountry", null, i);
                this.Model.SetValue("FBankDetail", null, i);
                this.Model.SetValue("FDistrictCode", null, i);
            }
            //更新界面
            this.View.UpdateView("FOPPOSITEBANKACCOUNT");
            this.View.UpdateView("FOPPOSITECCOUNTNAME");
            this.View.UpdateView("FOPPOSITEBANKNAME");
            //更新账户银行附加信息
            this.View.UpdateView("FBankTypeRec");
            this.View.UpdateView("FOpenAddressRec");
            this.View.UpdateView("FCNAPS");
            this.View.UpdateView("FNProvince");
            this.View.UpdateView("FNCity");
            this.View.UpdateView("FNDistrict");
            this.View.UpdateView("FCountry");
            this.View.UpdateView("FBankDetail");
            this.View.UpdateView("FDistrictCode");
        }

        /// <summary>
        /// 获取单据上的结算方式与对方账户
        /// </summary>
        /// <param name="settleTypeId"></param>
        /// <param name="bankInfo"></param>
        /// <returns></returns>
        bool GetSettleTypeAndAccountByBizType(out long settleTypeId, out DynamicObject bankInfo)
        {
            bool res = false;
            // The out values are reset first, so every early return gives a type of 0, no bank
            // record and false.
            settleTypeId = 0;
            bankInfo = null;
            // 获取往来单位类型和往来单位
            string rectUnitType = this.Model.GetValue("FRECTUNITTYPE").ToString();
            long rectUnitId = this.Model.GetBaseDataID("FRECTUNIT", 0);
            #region 只有公司类型为人员、供应商、客户才需要带出银行信息
            // Only suppliers, customers and employees carry bank data. Other contact unit types
            // return false without loading anything.
            if (!rectUnitType.EqualsIgnoreCase("BD_Supplier")
                && !rectUnitType.EqualsIgnoreCase("BD_Customer")
                && !rectUnitType.EqualsIgnoreCase("BD_Empinfo")) // 员工
            {
                return res;
            }
            if (rectUnitId <= 0)
            {
                return res;
            }
            FormMetadata rectUnitMeta = MetaDataServiceHelper.GetFormMetaData(this.Context, rectUnitType);
            // Loads the full contact unit record using the metadata of its own form, so the
            // property names match that unit type.
            DynamicObject dyRectUnit = BusinessDataServiceHelper.LoadSingle(this.Context, rectUnitId, rectUnitMeta.BusinessInfo.GetDynamicObjectType());
            if (ObjectUtils.IsNullOrEmpty(dyRectUnit))
            {
                return res;
            }
            K3.FIN.Business.PlugIn.AbstractARAPPlugIn.SettleTypeAndAccount accountInfo = new K3.FIN.Business.PlugIn.AbstractARAPPlugIn.SettleTypeAndAccount(rectUnitType, dyRectUnit);
            #endregion
            // The contact unit's settlement type and bank record are resolved by
            // SettleTypeAndAccount. Its return value is passed back as this method's result.
            return accountInfo.GetSettleTypeAndAccountByBizType(ref settleTypeId, ref bankInfo);
        }

        /// <summary>
        /// 带出对方账户 FOPPOSITECCOUNTNAME FOPPOSITEACCOUNT FOPPOSITEBANKNAME CNAPS
        /// </summary>
        protected void GetOppositeBankAcc()
        {
            long rectUnitId = this.Model.GetBaseDataID("FRECTUNIT", 0);
            string rectUnitType = this.Model.GetValue("FRECTUNITTYPE") as string;
            // The dialog opens only for supplier, customer or employee units that have an id.
            // Otherwise the lookup does nothing.
            if (rectUnitType == "BD_Supplier" || rectUnitType == "BD_Customer" || rectUnitType == "BD_Empinfo")
            {
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(rectUnitId))
                {
                    DynamicFormShowParameter param = new DynamicFormShowParameter();
                    param.PageId = Guid.NewGuid().ToString();
                    param.FormId = "CN_OPPBANKINFO";
                    param.CustomComplexParams.Add("UNITID", rectUnitId);
                    param.CustomComplexParams.Add("UNITTYPE", rectUnitType);
                    // Each opening gets a new page id, so repeated lookups open separate dialog
                    // pages. The chosen values arrive in ChildFromClosed.
                    this.View.ShowForm(param, ChildFromClosed);
                }
            }
        }

        /// <summary>
        /// 子窗体关闭
        /// </summary>
        /// <param name="result"></param>
        protected void ChildFromClosed(FormResult result)
        {
            // Closing the dialog without a choice gives null, and the row is left unchanged.
            if (result.ReturnData == null)
            {
                return;
            }
            Dictionary<string, string> returnData = (Dictionary<string, string>)result.ReturnData;
            // The target row is the one selected when the dialog closes, not when it opened.
            int row = this.Model.GetEntryCurrentRowIndex("FPAYSETTLEBILLENTRY");
            // Each returned key is optional. Only the keys that are present overwrite their field,
            // and each field is refreshed for this row only.
            if (returnData.ContainsKey("FBANKHOLDER"))
            {
                this.Model.SetValue("FOPPOSITECCOUNTNAME", returnData["FBANKHOLDER"], row);
                this.View.UpdateView("FOPPOSITECCOUNTNAME", row);
            }
            if (returnData.ContainsKey("FOPENBANKNAME"))
            {
                this.Model.SetValue("FOPPOSITEBANKNAME", returnData["FOPENBANKNAME"], row);
                this.View.UpdateView("FOPPOSITEBANKNAME", row);
            }
            if (returnData.ContainsKey("FBANKCODE"))
            {
                this.Model.SetValue("FOPPOSITEBANKACCOUNT", returnData["FBANKCODE"], row);
                this.View.UpdateView("FOPPOSITEBANKACCOUNT", row);
            }
            if (returnData.ContainsKey("FBankTypeRec"))
            {
                this.Model.SetValue("FBankTypeRec", Convert.ToInt64(returnData["FBankTypeRec"]), row);
                this.View.UpdateView("FBankTypeRec", row);
            }
            if (returnData.ContainsKey("FCNAPS"))
            {
                this.Model.SetValue("FCNAPS", returnData["FCNAPS"], row);
                this.View.UpdateView("FCNAPS", row);
            }
            if (returnData.ContainsKey("FOpenAddressRec"))
            {
                this.Model.SetValue("FOpenAddressRec", returnData["FOpenAddressRec"], row);
                this.View.UpdateView("FOpenAddressRec", row);
            }
            if (returnData.ContainsKey("FSwiftCode"))
            {
                this.Model.SetValue("FSwiftCode", returnData["FSwiftCode"], row);
                this.View.UpdateView("FSwiftCode", row);
            }
            if (returnData.ContainsKey("FBankDetail"))
            {
                // The returned bank detail id is loaded as a WB_BankDetail record. The region
                // fields are copied from it only when it exists, otherwise they are left as they
                // were.
                DynamicObject dyFbankDetail = FINCommonFunc.GetDynamicObject(this.Context,
                    Convert.ToInt64(returnData["FBankDetail"]), "WB_BankDetail") as DynamicObject;
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyFbankDetail))
                {
                    this.Model.SetValue("FBankDetail", Convert.ToInt64(returnData["FBankDetail"]), row);
                    this.Model.SetValue("FCountry", Convert.ToString(dyFbankDetail["Country"]), row);
                    this.Model.SetValue("FNProvince", Convert.ToString(dyFbankDetail["Province"]), row);
                    this.Model.SetValue("FNCity", Convert.ToString(dyFbankDetail["City"]), row);
                    this.Model.SetValue("FNDistrict", Convert.ToString(dyFbankDetail["District"]), row);
                    this.Model.SetValue("FDistrictCode", Convert.ToString(dyFbankDetail["DistrictCode"]), row);
                    this.View.UpdateView("FBankDetail", row);
                    this.View.UpdateView("FCountry", row);
                    this.View.UpdateView("FNProvince", row);
                    this.View.UpdateView("FNCity", row);
                    this.View.UpdateView("FNDistrict", row);
                    this.View.UpdateView("FDistrictCode", row);
                }
            }
        }

        /// <summary>
        /// 根据汇率类型决定汇率小数位数
        /// </summary>
        protected void SetExchangeRateScale()
        {
            // The decimal places of the header exchange rate come from the header exchange type.
            // SetScale then changes only how the FEXCHANGERATE editor displays the value.
            long exchangeRateTypeId = this.Model.GetBaseDataID("FEXCHANGETYPE", 0);
            int scale = CommonServiceHelper.GetExchangeRateTypeDecimal(this.Context, exchangeRateTypeId);
            DecimalFieldAppearance appearance = (this.View.GetFieldEditor<FieldEditor>("FEXCHANGERATE", 0)).ControlAppearance as DecimalFieldAppearance;
            this.View.StyleManager.SetScale(appearance, (short)scale);
            this.View.UpdateView("FEXCHANGERATE");
        }

        /// <summary>
        /// 从收付落账单复制时会把分录上的值复制过来，需要重新刷新一下界面
        /// btpm-21653  付款结算单保存时，未改变实收金额，也未改变应付金额，却提示金额发生变化
        /// </summary>
        protected void RaiseChangeDataAfterCopyData()
        {
            // 不从收付落账单下推过来就不需要处理
            if (this.View.OpenParameter.CreateFrom != CreateFrom.Draw)
            {
                return;
            }
            Entity fEntity = this.View.BusinessInfo.GetEntity("FPAYSETTLEBILLENTRY");
            // Raises the header rule for FREALPAYAMOUNT, then the FAMOUNT rule once per detail
            // row, so the derived amounts are recomputed from the copied values.
            this.View.RuleContainer.RaiseDataChanged("FREALPAYAMOUNT", this.Model.DataObject, new BOSActionExecuteContext(this.View));
            for (int row = 0; row < this.Model.GetEntryRowCount("FPAYSETTLEBILLENTRY"); row++)
            {
                this.View.RuleContainer.RaiseDataChanged("FAMOUNT", this.Model.GetEntityDataObject(fEntity, row), new BOSActionExecuteContext(this.View));
            }
        }

        /// <summary>
        /// 新增一行的时候，根据付款类型内置的银行账号等重新带出
        /// </summary>
        /// <param name="row"></param>
        protected void SetSettleTypeAndAccountByNewRow(int row)
        {
            // 设置银行账号信息
            long settleTypeId = 0;
            DynamicObject bankInfo;
            // Same resolution as SetSettleTypeAndAccountByBizType, but for one new row. It does
            // not check FISFROMTRADEBANK.
            bool getSuccess = GetSettleTypeAndAccountByBizType(out settleTypeId, out bankInfo);

            DynamicObject dyFsettleType = this.Model.GetValue("FSETTLETYPEID", row) as DynamicObject;

            if (settleTypeId > 0)
            {
                // The contact unit's type replaces an empty type or one whose TYPE is not 3. A row
                // already holding a TYPE 3 type keeps it.
                if ((dyFsettleType != null && dyFsettleType["TYPE"].ToString() != 3.ToString()) || dyFsettleType == null)
                {
                    this.Model.SetValue("FSETTLETYPEID", settleTypeId, row);
                }
            }
            // Without a bank record the counterpart fields of the new row stay untouched.
            if (!getSuccess)
            {
                return;
            }
            UpdateAccountByBizType(bankInfo, row);
        }

        /// <summary>
        /// 往来单位变化时，币别是否带出往来单位币别
        /// </summary>
        protected void SetCurrencyByContactUnit()
        {
            long contactUnitId = this.Model.GetBaseDataID("FRECTUNIT", 0);
            long currencyId = this.Model.GetBaseDataID("FCURRENCYID", 0);
            string contactUnitType = this.Model.GetValue<string>("FRECTUNITTYPE", 0, null);
            // Only suppliers and customers supply a currency, so other unit types leave the header
            // currency as it is.
            if (!StringUtils.EqualsIgnoreCase(contactUnitType.Trim(), "BD_Supplier") && !StringUtils.EqualsIgnoreCase(contactUnitType.Trim(), "BD_Customer"))
            {
                return;
            }
            if (contactUnitId <= 0)
            {
                return;
            }
            FormMetadata rectUnitMeta = MetaDataServiceHelper.GetFormMetaData(this.Context, contactUnitType);
            DynamicObject dyRectUnit = BusinessDataServiceHelper.LoadSingle(this.Context, contactUnitId, rectUnitMeta.BusinessInfo.GetDynamicObjectType());
            if (ObjectUtils.IsNullOrEmpty(dyRectUnit))
            {
                return;
            }
            if (StringUtils.EqualsIgnoreCase(contactUnitType.Trim(), "BD_Supplier"))
            {
                // A supplier's currency is the pay currency on its first finance row. A supplier
                // with no finance rows changes nothing.
                DynamicObjectCollection fentity = dyRectUnit["SupplierFinance"] as DynamicObjectCollection;
                if (ObjectUtils.IsNullOrEmpty(fentity) || fentity.Count <= 0)
                {
                    return;
                }
                currencyId = Convert.ToInt64(fentity[0]["PayCurrencyId_Id"]);
            }
            else
            {
                // A customer's currency is its trading currency.
                currencyId = Convert.ToInt64(dyRectUnit["TRADINGCURRID_ID"]);
            }
            // The header currency is overwritten only with a positive id. For example, a supplier
            // whose PayCurrencyId_Id is 0 keeps the bill's existing currency.
            if (currencyId > 0)
            {
                this.Model.SetValue("FCURRENCYID", currencyId);
            }
        }


        #region 勾兑记录
        /// <summary>
        /// 查看勾兑记录
        /// </summary>
        protected void OpenBlendRecordDetails()
        {
            long fOrgId = this.Model.GetBaseDataID("FFUNDSORGID", 0); //DM201501050001 检查是否拥有查看勾兑记录的组织权限
            // The view permission is checked against the header funds organisation before any row
            // data is read.
            if (!AccessServiceHelper.PermissionAuthExView(this.Context, this.View.OpenParameter.SubSystemId, "CN_BLENDDATA", fOrgId))
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("没有查看勾兑记录的权限！", "0031140000023839", Kingdee.BOS.Resource.SubSystemType.FIN));
                return;
            }

            Entity entry = this.View.BusinessInfo.GetEntity("FPAYSETTLEBILLENTRY");
            DynamicObjectCollection dySettleBillColl = this.Model.GetEntityDataObject(entry);
            if (dySettleBillColl == null || dySettleBillColl.Count <= 0)
            { return; }
            int currentRow = 0;
            if (dySettleBillColl.Count > 0 && currentRow >= dySettleBillColl.Count)
            { return; }
            // The current row of the main entry is used as the index into its rows.
            currentRow = this.Model.GetEntryCurrentRowIndex("FPAYSETTLEBILLENTRY");
            DynamicObject dySettlebill = dySettleBillColl[currentRow];//获取分录行数据
            if (ObjectUtils.IsNullOrEmpty(dySettlebill))
            {
                return;
            }
            // Rows with no FBLEND flag, or with the flag false, get a warning and no list is
            // opened.
            if (dySettlebill == null || dySettlebill["FBLEND"] == null
                || !Convert.ToBoolean(dySettlebill["FBLEND"]))
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("当前选中分录行没有勾对！", "0031140000023840", Kingdee.BOS.Resource.SubSystemType.FIN));
                return;
            }       

            ListShowParameter param = new ListShowParameter();
            param.PageId = Guid.NewGuid().ToString();
            param.FormId = "CN_BLENDDATA";
            param.OpenStyle.ShowType = ShowType.MainNewTabPage;
            // The blend record list is opened in a new main tab. It receives this form id and the
            // selected entry id as source parameters.
            param.CustomParams.Add("SRCBILLFORMID", "SC_PAYSETTLEBILL");     
            param.CustomParams.Add("SRCENTRYID", Convert.ToString(dySettlebill["ID"]));
            this.View.ShowForm(param);
        }
        #endregion

        #region 查看使用票据
        /// <summary>
        /// 查看使用票据
        /// </summary>
        public virtual void OpenUsedBillList()
        {
            long fOrgId = this.Model.GetBaseDataID("FFUNDSORGID", 0); //DM201501050001 检查是否拥有查看票据的组织权限
            // The permission is checked with the cached subsystem id, the fixed permission item
            // and the header funds organisation.
            if (!AccessServiceHelper.PermissionAuthEx(this.Context, this.SubSystemId, "CN_BILLPAYABLE", "6e44119a58cb4a8e86f6c385e14a17ad", fOrgId))
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("没有查看票据的权限！", "0031140000023841", Kingdee.BOS.Resource.SubSystemType.FIN));
                return;
            }

            // New bills have nothing saved to look up, so they return without any message.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                return;
            }
            string pKIDs = string.Empty;
            DynamicObject currentBill = this.Model.DataObject;
            //获取修改时的数据，因为未保存时这个billUsedId为0，无法查询修改记录的使用票据
            object pkid = this.View.Model.GetPKValue();
            if (this.View.OpenParameter.Status == OperationStatus.EDIT)
            {
                // In edit mode the saved bill is read again from the database by its primary key.
                // In other modes the data in the form is used.
                currentBill = BusinessDataServiceHelper.LoadSingle(this.Context, pkid, this.View.BillBusinessInfo.GetDynamicObjectType());
            }
            //取出分录
            DynamicObjectCollection entries = currentBill["PAYSETTLEBILLENTRY"] as DynamicObjectCollection;
            // Only the first row's bill id is checked. If that row has none, the warning is shown
            // even when later rows carry bills.
            if (entries == null || entries.Count <= 0 || Convert.ToInt64(entries[0]["FBILLID_id"]) == 0)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("当前单据没有使用的票据！", "0031140000023842", Kingdee.BOS.Resource.SubSystemType.FIN));
                return;
            }
            // Collects the id of each row's bill object. Repeated ids are not removed, so bills
            // 11, 11 and 12 give "11,11,12".
            IEnumerable<long> billIds = entries.Where(dy => dy != null && dy["FBILLID"] != null)
                                                       .Select(dy => Convert.ToInt64((dy["FBILLID"] as DynamicObject)["Id"]));
            if (billIds != null && billIds.Count() > 0)
            {
                pKIDs = string.Join(",", billIds);
            }
            ListShowParameter param = new ListShowParameter();
            param.PageId = Guid.NewGuid().ToString();
            param.FormId = "CN_BILLPAYABLE";
            param.IsIsolationOrg = false;
            param.OpenStyle.ShowType = ShowType.MainNewTabPage;
            // The ids go to the list as one comma-separated string. An empty string is passed if
            // no row had a bill object.
            param.CustomParams.Add("BillPrimaryKeys", pKIDs);
            this.View.ShowForm(param);
        }
        #endregion

        /// <summary>
        /// 往来单位过滤会账的未冻结的往来单位
        /// DM201410150016 增加已禁用状态的客户信息的过滤。
        /// </summary>
        /// <param name="strSource"></param>
        /// <returns></returns>
        private string GetContactUnitFilterByFrozenState(string strSource)
        {
            string strFilter = string.Empty;
            string rectUnitType = this.Model.GetValue<string>("FRECTUNITTYPE", 0, null);
            if (StringUtils.EqualsIgnoreCase(rectUnitType, "BD_Customer"))
            {
                // Customer units are filtered to those whose FFREEZELIMIT does not contain
                // 'ReturnMoney'. For other unit types the filter stays empty and only the source
                // is kept.
                strFilter = " charindex('ReturnMoney',FFREEZELIMIT)=0";
            }
            return StringUtils.JoinFilterString(strSource, strFilter);
        }


        /// <summary>
        /// 获取交易记币别与汇率类型，并把记币币别值与汇率类型填充到分录上
        /// </summary>
        /// <param name="row"></param>
        protected void SetSetCurrencyAndExchangeType(int row)
        {
            long orgId = this.Model.GetBaseDataID("FSETTLEORGID", row);
            // The settlement organisation is read from the same row. A missing or zero
            // organisation leaves all the row's currency fields unchanged.
            if (orgId < 1)
            {
                return;
            }
            Dictionary<String, Object> mainCurrencyAndExRate = CommonServiceHelper.GetDefCurrencyAndExchangeTypeByBizOrgID(View.Context, orgId, 0);

            Object mainBookId = null;
            Object exchangeType = null;
            // An empty result from the service sets both the main currency and the exchange type
            // of the row to null.
            if (!ObjectUtils.IsNullOrEmpty(mainCurrencyAndExRate))
            {
                mainBookId = mainCurrencyAndExRate["FCyForID"];
                exchangeType = mainCurrencyAndExRate["FRateType"];
            }
            this.Model.SetValue("FPAYABLEMAINBOOKID", mainBookId, row);
            this.Model.SetValue("FPAYABLEEXCHANGETYPE", exchangeType, row);
            Object payableCurrency = this.Model.GetValue("FPAYABLECUR", row) as DynamicObject;
            // A payable currency already on the row is kept. Only an empty one defaults to the
            // organisation's main currency.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(payableCurrency))
            {
                this.Model.SetValue("FPAYABLECUR", mainBookId, row);
            }
            //更新分录实收汇率值
            this.SetSetExchangeRate(row);
        }

        /// <summary>
        /// 根据交易币别和交易本位币带出交易汇率
        /// </summary>
        protected void SetSetExchangeRate(int row)
        {
            long exCurrencyId = this.Model.GetBaseDataID("FPAYABLECUR", row);
            long mainCurrencyId = this.Model.GetBaseDataID("FPAYABLEMAINBOOKID", row);
            long exchangeTypeId = this.Model.GetBaseDataID("FPAYABLEEXCHANGETYPE", row);
            // Both currencies must be set, otherwise the row's rate is left as it was.
            if (mainCurrencyId <= 0 || exCurrencyId <= 0)
            { return; }
            // When the payable currency equals the main currency, the rate is fixed at 1 and no
            // rate lookup is made.
            if (mainCurrencyId == exCurrencyId)
            {
                this.Model.SetValue("FPAYABLERATE", 1, row);
                SetSetExchageScale(row);
                return;
            }
            // Without a bill date there is no rate lookup, and the previous rate stays.
            DateTime? desDate = this.Model.GetValue(FDate) as DateTime?;

            if (desDate != null)
            {
                // Looks up the rate from the payable currency to the main currency for the
                // exchange type on the bill date. For example, converting currency 7 to main
                // currency 1 on the bill date stores whatever rate the service returns in
                // FPAYABLERATE.
                decimal exchangeRate = CommonServiceHelper.GetExchangeBusRate(this.Context, exCurrencyId, mainCurrencyId, exchangeTypeId, desDate.Value);
                this.Model.SetValue("FPAYABLERATE", exchangeRate, row);
                //更新分录实收相关取值精度
                SetSetExchageScale(row);
            }
        }

        /// <summary>
        /// 应付金额汇率精度控制
        /// </summary>
        private void SetSetExchageScale(int row)
        {
            long exchageType = this.Model.GetBaseDataID("FPAYABLEEXCHANGETYPE", row);
            // The decimal places of the row's rate come from the row's exchange type. Without an
            // exchange type the scale is not changed.
            if (exchageType > 0)
            {
                //根据汇率类型获取实收汇率精度
                int ratetypeDecimal = CommonServiceHelper.GetExchangeRateTypeDecimal(this.Context, exchageType);
                DecimalFieldAppearance appearance = (this.View.GetFieldEditor<FieldEditor>("FPAYABLERATE", row)).ControlAppearance as DecimalFieldAppearance;
                this.View.StyleManager.SetScale(appearance, (short)ratetypeDecimal);
                this.View.UpdateView("FPAYABLERATE", row);
            }
            // The rate field is passed to ControlExchangeRateByPara with the organisation read
            // from the header on every call, including when the row has no exchange type.
            ControlExchangeRateByPara(this.Model.GetBaseDataID(orgFieldKey, 0), "FPAYABLERATE");
        }

        #endregion

}
}
