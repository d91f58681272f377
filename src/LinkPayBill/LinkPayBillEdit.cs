/*
 * Drives the edit form of a payment bill whose entry rows sit in FLINKPAYBILLENTRY: it narrows
 * lookup lists, fills defaults and reacts to field edits. BeforeF7Select builds lookup filters
 * from the current header and row values, while DataChanged keeps dependent fields in step; for
 * example, a new bank clears the account, and a new account fills in its bank and inner account.
 * Changing the counterparty unit reruns SetSettleTypeAndAccountByBizType over every row, which
 * copies the unit's settle type and bank details onto the rows. New rows go through the same path
 * and then fall back to a default settle type and a default bank account. The only instance state
 * is a cached list of default settle types, filled on first use and reused afterwards, while
 * binding fixes the exchange-rate scale and, for copied bills, re-raises amount rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.LinkPayBill
{
    /// <summary>
    /// 联动支付单表单插件
    /// </summary>
    [System.ComponentModel.Description("联动支付单表单插件")]
    public class LinkPayBillEdit : ScBillEditBase
    {
        /// <summary>
        /// 缓存的默认结算方式
        /// </summary>
        private DynamicObjectCollection settletypedata;

        #region 初始化
        /// <summary>
        /// 初始化关键值
        /// </summary>
        protected override void InitKeyValue()
        {
            base.InitKeyValue();
            // The entry key is assigned after the base initialisation, so this key, not any value
            // the base may set, is the one in effect for this form.
            this.entryKey = "FLINKPAYBILLENTRY";
        }

        /// <summary>
        /// 打开窗体前调用
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Runs after the base handling, so the "SC" feature check is applied on every opening
            // of this form, whatever its status.
            Kingdee.BOS.VerificationHelper.Verifiers.FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        /// <summary>
        /// 数据装载后触发
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Order matters here: the rate scale is set first from the current exchange-rate type,
            // copy rules are re-raised next, and only a newly added bill then gets its exchange
            // rate filled.
            this.SetExchangeRateScale();
            this.RaiseChangeDataAfterCopyData();

            // 界面是新增状态 
            if (View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                SetExchangeRate();
            }
        }
        #endregion

        #region F7670预付款代码迁移
        /// <summary>
        /// 资金类型同时控制只有供应商类型才能够选择到预付款类型，其他类别不能选择到预付款类型
        /// </summary>
        /// <param name="sourceFilter"></param>
        /// <returns></returns>
        private string GetFilterPayPurse(string sourceFilter)
        {
            // Starts empty so that an unmatched business type adds no business-type condition at
            // all.
            string filterClause = string.Empty;
            string purseType = Convert.ToString(this.Model.GetValue("FBUSINESSTYPE"));
            // Maps the header FBUSINESSTYPE to one purpose business type: "1" gives Other, "3"
            // gives AR, "2", "4" and "5" give AP, and "6" gives BankLoanPayables.
            switch (purseType)
            {
                case "1":
                    filterClause = string.Format(" FBUSINESSTYPE='{0}' ",
                        Convert.ToInt32(RecPayPurposeBusinessType.Other).ToString());
                    break;
                case "3":
                    filterClause = string.Format(" FBUSINESSTYPE='{0}' ",
                        Convert.ToInt32(RecPayPurposeBusinessType.AR).ToString());
                    break;
                case "2":
                case "4":
                    filterClause = string.Format(" FBUSINESSTYPE='{0}' ",
                        Convert.ToInt32(RecPayPurposeBusinessType.AP).ToString());
                    break;
                case "6":
                    filterClause = string.Format(" FBUSINESSTYPE='{0}' ",
                        Convert.ToInt32(RecPayPurposeBusinessType.BankLoanPayables).ToString());
                    break;
                case "5":
                    filterClause = string.Format(" FBUSINESSTYPE='{0}' ",
                        Convert.ToInt32(RecPayPurposeBusinessType.AP).ToString());
                    break;
                default:
                    break;
            }
            
            // The FRECPAYTYPE = '1' condition is added in every case, so even an unmatched
            // business type still narrows the list. For example, type "3" yields the AR condition
            // joined with FRECPAYTYPE = '1'.
            filterClause = StringUtils.JoinFilterString(filterClause,
                " FRECPAYTYPE= '1' ", "AND");
            // A filter already on the lookup is kept and ANDed in front, so restrictions set
            // before this method are not dropped.
            return ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceFilter) ? filterClause : sourceFilter + " AND " + filterClause;
        }
        #endregion
        /// <summary>
        /// Limits a lookup to organisations that have the "CN" start-date parameter set. With
        /// started orgs 100 and 200, the added condition is FORGID in (100,200).
        /// </summary>
        protected string GetStartedOrgFilter(string listFilter)
        {
            string filterString = string.Empty;
            List<long> startedOrgList = CommonServiceHelper.GetOrgsWithStartDate(this.Context, "CN", "CNStartDate");

            if (startedOrgList.Count <= 0)
            {
                // No started organisation yields the condition 1 = 2, which matches no row, so the
                // lookup shows nothing rather than everything.
                filterString = " 1 = 2 ";
            }
            else
            {
                filterString = string.Format("FORGID in ({0})", string.Join(",", startedOrgList));
            }

            // Blank or whitespace-only input counts as no filter, so the org condition is returned
            // on its own.
            if (string.IsNullOrWhiteSpace(listFilter))
            {
                return filterString;
            }
            return listFilter + " AND " + filterString;
        }
        #region 界面操作

        /// <summary>
        /// F7过滤
        /// </summary>
        /// <param name="e">过滤事件参数</param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            // Caching is turned off because each filter below is built from values on the current
            // header or row, and those can change between openings.
            e.EnableUICache = false;
            switch (e.FieldKey)
            {
                case "FRECTUNITTYPE":
                    string rectUnitType = this.View.Model.GetValue<string>("FRECTUNITTYPE", e.Row);
                    // A row whose unit type is BD_Supplier sees the full list; any other type has
                    // the two listed numbers excluded.
                    if (rectUnitType == "BD_Supplier")
                    {
                        e.ListFilterParameter.Filter = "1=1";
                    }
                    else
                    {
                        e.ListFilterParameter.Filter = @"FNumber NOT IN ('SFKYT08_SYS','SFKYT09_SYS')";
                    }
                    break;
                case "FPURPOSEID":
                    // The incoming filter is passed in and comes back inside the result, since
                    // GetFilterPayPurse appends its own conditions to it.
                    e.ListFilterParameter.Filter = this.GetFilterPayPurse(e.ListFilterParameter.Filter);
                    break;
                case "FFundsOrgID":
                {
                    // The permitted-organisation filter is joined first, and GetStartedOrgFilter
                    // then adds the started-org condition, so a funds org must pass both.
                    e.ListFilterParameter.Filter = this.GetStartedOrgFilter(StringUtils.JoinFilterString(e.ListFilterParameter.Filter, this.OrgsWithPermission(), "AND"));
                        break;
                }
                case "FPARENTACTID":
                    {
                        // 增加银行账号的开户过滤（200745）
                        long parentBankId = this.View.Model.GetValue<long>("FPARENTBANKID");
                        // With no main bank chosen (id 0), the list stays open; otherwise only
                        // accounts of that bank are offered. For example, bank 15 gives
                        // FBANKID=15.
                        e.ListFilterParameter.Filter = parentBankId.Equals(0) ? "1=1" : $"FBANKID={parentBankId}";
                        break;
                    }
                case "FACCOUNTID":
                    {
                        // 增加银行账号的开户过滤（200745）
                        long bankId = this.View.Model.GetValue<long>("FBANKID", e.Row);
                        // The same rule applies per row: the row's FBANKID narrows the account
                        // list, and 0 means no narrowing.
                        e.ListFilterParameter.Filter = bankId.Equals(0) ? "1=1" : $"FBANKID={bankId}";
                        break;
                    }
                case "FINNERACCOUNTID":
                    {
                        // 增加银行账户内部账户的按资金组织过滤
                        long fundsOrgId = this.Model.GetBaseDataID("FFundsOrgID");
                        long payOrgId = this.Model.GetBaseDataID("FPAYORGID", e.Row);
                        // The inner account must be created by the header funds org and be both
                        // mapped to and used by the row's pay org, while the existing filter is
                        // kept through the join.
                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString($" FORGSETGROUP=2 and FCreateOrgId={fundsOrgId} and FMAPPINGORGID = {payOrgId} and FUSEORGID = {payOrgId} ",
                                                                                    e.ListFilterParameter.Filter, "AND");
                        break;
                    }
            }

        }

        /// <summary>
        /// 值更新事件
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);

            switch (e.Field.Key)
            {
                // 如果是替代支付业务，并且付款组织改变的话，则将联系人清空，防止出现的联系人之间的组织不一致的问题
                case "FSETTLEORGID":
                    // Values are compared as numbers, so only a real change of organisation clears
                    // FCONTACTUNIT on that row; re-selecting the same org leaves it in place.
                    if (Convert.ToInt64(e.OldValue) != Convert.ToInt64(e.NewValue))
                    {
                        this.View.Model.SetValue("FCONTACTUNIT", 0, e.Row);
                    }

                    break;
                // ---结算方式
                case "FSETTLETYPEID":
                    {
                        DynamicObject settletype = this.Model.GetValue<DynamicObject>("FSETTLETYPEID", e.Row);
                        // A cleared settle type stops here and leaves the row's account as it is.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(settletype))
                        {
                            break;
                        }
                        // 未指定银行账号或银行账号与同行/跨行类别不匹配时，带出默认银行账号
                        long settleCategory = Convert.ToInt64(settletype["TYPE"]);
                        long accountID = this.Model.GetBaseDataID("FACCOUNTID", e.Row);
                        DynamicObject accountData = this.Model.GetValue<DynamicObject>("FACCOUNTID", e.Row);
                        // Only settle types whose TYPE is 2 lead to account defaulting; other
                        // types keep whatever account the row already has.
                        bool settleAccountCheckOut = settleCategory == 2;
                        if (settleAccountCheckOut)
                        {
                            // SETTLECATEGORY 19 maps to account category 1, 20 maps to 2, and
                            // anything else maps to 0. Setdefaultaccountidvalue compares this
                            // value with FACCOUNTTYPE.
                            long accountCategory = Convert.ToInt64(settletype["SETTLECATEGORY"]) == 19
                                                       ? 1
                                                       : Convert.ToInt64(settletype["SETTLECATEGORY"]) ==
                                                         20
                                                             ? 2
                                                             : 0;

                            // A default is fetched when the row has no account, or when the
                            // current account fails CheckAcntMatchsettleCatgory for that category;
                            // an account that matches is kept.
                            if (accountID == 0 || !SCCommonFunction.CheckAcntMatchsettleCatgory(accountData, accountCategory))
                            {
                                this.Setdefaultaccountidvalue(e.Row, accountCategory);
                            }
                        }
                    }
                    break;
                case "FRECTUNIT":
                    if (Convert.ToInt64(e.OldValue) != Convert.ToInt64(e.NewValue))
                    {
                        // A change of counterparty reruns the settle type and bank detail copy for
                        // every entry row, not only the edited one.
                        this.SetSettleTypeAndAccountByBizType();
                    }

                    break;
                // 防止汇率类型有小数的情况下展示会丢失
                case "FEXCHANGETYPE":
                    if (Convert.ToString(e.OldValue) != Convert.ToString(e.NewValue))
                    {
                        // The scale is reset whenever the rate type changes, so a rate with more
                        // decimals than before is not shown cut short.
                        this.SetExchangeRateScale();
                    }

                    break;
                case "FACCOUNTID":
                    {
                        if (Convert.ToInt64(e.OldValue) != Convert.ToInt64(e.NewValue))
                        {
                            // The inner account is filled first; that method leaves an inner
                            // account that is already set alone.
                            this.setDefaultINNERACCOUNTValue(e.Row);
                            // 指定账户，则设置对应的开户信息
                            DynamicObject bankAcntData = this.Model.GetValue("FACCOUNTID", e.Row) as DynamicObject;
                            // A cleared account leaves FBANKID unchanged.
                            if (bankAcntData == null)
                            {
                                break;
                            }
                            // The bank is written inside BeginIniti/EndIniti and then redrawn with
                            // UpdateView. The FBANKID branch of this handler clears FACCOUNTID on
                            // a bank change, so this bracketed write is what keeps the newly
                            // chosen account in place.
                            this.Model.BeginIniti();
                            this.Model.SetValue("FBANKID", bankAcntData["BANKID_ID"], e.Row);
                            this.Model.EndIniti();
                            this.View.UpdateView("FBANKID");
                        }

                        break;
                    }

                case "FPARENTACTID":
                    {
                        if (Convert.ToInt64(e.OldValue) != Convert.ToInt64(e.NewValue))
                        {
                            // 指定总账户，则设置对应的开户信息
                            DynamicObject parentBankAcntData = this.Model.GetValue("FPARENTACTID") as DynamicObject;
                            if (parentBankAcntData == null)
                            {
                                break;
                            }
                            // This is written the same bracketed way as FBANKID, because the
                            // FPARENTBANKID branch below clears FPARENTACTID when the main bank
                            // changes.
                            this.Model.BeginIniti();
                            this.Model.SetValue("FPARENTBANKID", parentBankAcntData["BANKID_ID"], e.Row);
                            this.Model.EndIniti();
                            this.View.UpdateView("FPARENTBANKID");
                        }

                        break;
                    }

                case "FPARENTBANKID":
                    {
                        if (Convert.ToInt64(e.OldValue) != Convert.ToInt64(e.NewValue))
                        {
                            // 变动了银行，则清空总账户
                            this.Model.SetValue("FPARENTACTID", null, e.Row);
                            this.View.UpdateView("FPARENTACTID");
                        }

                        break;
                    }

                case "FBANKID":
                    {
                        if (Convert.ToInt64(e.OldValue) != Convert.ToInt64(e.NewValue))
                        {
                            // 变动了银行，则清空账户
                            this.Model.SetValue("FACCOUNTID", null, e.Row);
                            this.View.UpdateView("FACCOUNTID");
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// 新建分录行后
        /// 增加 结算类型相关赋值逻辑，与应付应收单保持一致
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);

            // Only rows of FLINKPAYBILLENTRY get defaults; rows added to any other entry get only
            // the base handling.
            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FLINKPAYBILLENTRY"))
            {
                // Counterparty defaults run first, so the fallback below fills a settle type only
                // when the counterparty supplied none.
                this.SetSettleTypeAndAccountByNewRow(e.Row);

                // 2、设置默认值
                // 2.1 结算方式设置默认值
                long fsettletypeid = this.Model.GetBaseDataID("FSETTLETYPEID", e.Row);
                // An id of zero or less means the row has no settle type yet, and the cached
                // default settle type is used.
                if (fsettletypeid <= 0)
                {
                    this.Setdefaultfsettletypeidvalue(e.Row);
                }

                // 2.2 银行账号设置默认值
                DynamicObject fsettletype = this.Model.GetValue<DynamicObject>("FSETTLETYPEID", e.Row);
                // If neither the counterparty nor the default supplied a settle type, the row gets
                // no default account.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fsettletype))
                {
                    return;
                }

                long settleCategory = Convert.ToInt64(fsettletype["TYPE"]);
                long frecbankacctid = this.Model.GetBaseDataID("FACCOUNTID", e.Row);
                // A default account is looked up only for a row that has no account and whose
                // settle TYPE is 2. It uses the same mapping as DataChanged: 19 gives 1, 20 gives
                // 2, and anything else gives 0.
                if (frecbankacctid <= 0 && (settleCategory == 2))
                {
                    long accountCategory = Convert.ToInt64(fsettletype["SETTLECATEGORY"]) == 19
                                               ? 1
                                               : Convert.ToInt64(fsettletype["SETTLECATEGORY"]) ==
                                                 20
                                                     ? 2
                                                     : 0;
                    Setdefaultaccountidvalue(e.Row, accountCategory);
                }

            }
        }

        /// <summary>
        /// 增加对银行余额查询的支持
        /// </summary>
        /// <param name="e"></param>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            base.EntryBarItemClick(e);
            // Only the tbQueryAcntBalance button is handled here; other entry buttons get only the
            // base handling.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbQueryAcntBalance"))
            {
                this.QueryBankBalance();
            }
        }

        /// <summary>
        /// 查询银行账户余额
        /// </summary>
        public virtual void QueryBankBalance()
        {
            // Uses the entry row that currently has focus; a row without an account stops with a
            // message.
            int entryRow = this.Model.GetEntryCurrentRowIndex("FLINKPAYBILLENTRY");
            DynamicObject selectedAccount = this.Model.GetValue("FACCOUNTID", entryRow) as DynamicObject;
            if (selectedAccount == null)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请定位到具体的银行账号分录行，才能查询银行账号余额", "0031140000023844", SubSystemType.FIN));
                return;
            }

            // 必须选择币别
            long currencyId = this.Model.GetBaseDataID("FCURRENCYID");
            // A header currency is required because both balance paths below pick their balance by
            // currency.
            if (currencyId <= 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请选择币别", "0031140000023845", SubSystemType.FIN));
                return;
            }

            DynamicObject currency = this.Model.GetValue("FCURRENCYID") as DynamicObject;

            string acctNumber = Convert.ToString(selectedAccount["Number"]);
            // The balance stays 0 when no balance record matches, so the message shows 0 instead
            // of failing.
            decimal balance = 0;

            // Accounts flagged FIsSupBank are queried through the bank balance service, keyed by
            // currency code; all others are read as balances under the header funds org.
            if (Convert.ToBoolean(selectedAccount["FIsSupBank"]))
            {
                // 取币别代码
                QueryBuilderParemeter queryParam = new QueryBuilderParemeter()
                {
                    FormId = "BD_Currency",
                    SelectItems = SelectorItemInfo.CreateItems("FCode"),
                    FilterClauseWihtKey = "FCURRENCYID=" + currencyId
                };

                DynamicObjectCollection queryData =
                    QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParam);

                Dictionary<string, List<string>> accountKeyValue =
                    new Dictionary<string, List<string>>();

                // The request maps the currency code just read to a list holding only this account
                // number, so a single account is queried.
                accountKeyValue.Add(
                    Convert.ToString(queryData[0]["FCode"]),
                    new List<string> { acctNumber });

                // 查询指定银行账户可用余额
                List<Kingdee.K3.FIN.Core.Object.WB.BalanceQueryResult> balanceResult =
                    WBOpenServiceHelper.QueryBalanceForBankAcct(
                        this.Context, accountKeyValue);

                // The first result whose AccNo equals the account number supplies the balance
                // through its CurrentBalance.
                if (balanceResult != null && balanceResult.Count > 0 &&
                    balanceResult.Any(o => o.AccNo == acctNumber))
                {
                    balance = Convert.ToDecimal(
                        balanceResult.Where(o => o.AccNo == acctNumber)
                            .FirstOrDefault().CurrentBalance);
                }
            }
            else
            {
                long acctId = Convert.ToInt64(selectedAccount["ID"]);
                // The funds org and account id select the balance rows, and the row whose
                // FCURRENCYID equals the header currency supplies FAmount.
                long fundOrgID = this.Model.GetBaseDataID("FFUNDSORGID");
                // 通过内部账户查询
                DynamicObjectCollection bankBalColl =
                     CNOpenServiceHelper.GetBankAccountBalance(this.Context, fundOrgID, acctId);
                if (bankBalColl != null && bankBalColl.Count > 0 &&
                        bankBalColl.Any(o => Convert.ToInt64(o["FCURRENCYID"]) == currencyId))
                {
                    balance = bankBalColl.Where(o => Convert.ToInt64(o["FCURRENCYID"]) == currencyId)
                        .FirstOrDefault().GetValue<decimal>("FAmount");
                }
            }

            // The message shows the currency record's Sysmbol value followed by the balance found,
            // or 0.
            this.View.ShowMessage(string.Format(ResManager.LoadKDString("账户余额： {0}, {1}  ", "0031140000023846", SubSystemType.FIN),
                currency["Sysmbol"], balance));
        }

        /// <summary>
        /// 数据新增后
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            ActionAfterCreateNewData();
        }

        /// <summary>
        /// 新增后未启用出纳的资金组织清空
        /// </summary>
        protected void ActionAfterCreateNewData()
        {
            // Reads the "CN" start date of the funds org that the new bill was given. An empty
            // result clears the org, matching the limit that GetStartedOrgFilter puts on the
            // lookup.
            long orgId = this.Model.GetBaseDataID("FFUNDSORGID");
            string startDate = CommonServiceHelper.GetParamterByCtgOrgAcct(this.Context, "CN", 0L, orgId, "CNStartDate");
            if(startDate.Length<=0)
            {
                this.Model.SetValue("FFUNDSORGID", null);
            }
        }

        /// <summary>
        /// 内部账户设置默认第一个
        /// </summary>
        /// <param name="row"></param>
        protected void setDefaultINNERACCOUNTValue(int row)
        {
            // Runs only when the row has a bank account but no inner account, so an inner account
            // that is already set is not overwritten.
            long innerAccountId = this.Model.GetBaseDataID("FINNERACCOUNTID", row); // 内部账户
            long bankAcntID = this.Model.GetBaseDataID("FACCOUNTID", row);

            if (bankAcntID > 0 && innerAccountId <= 0)
            {
                QueryBuilderParemeter queryParam = new QueryBuilderParemeter()
                {
                    FormId = "CN_BANKACNT",
                    SelectItems = SelectorItemInfo.CreateItems("FINNERACCOUNTID"),
                    FilterClauseWihtKey = string.Format("FBANKACNTID={0}", bankAcntID)
                };
                DynamicObjectCollection queryData =
                    QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParam);
                // The first inner account returned for the bank account is taken; no result clears
                // the field.
                if (queryData.Count == 0)
                {
                    this.Model.SetValue("FINNERACCOUNTID", null, row); // 清空
                }
                else
                {
                    this.Model.SetValue("FINNERACCOUNTID", queryData[0]["FINNERACCOUNTID"], row);
                }
            }
        }

        /// <summary>
        /// 根据汇率类型的小数设置界面汇率小数位数
        /// </summary>
        protected void SetExchangeRateScale()
        {
            // The scale comes from the header exchange-rate type. For example, a type with 6
            // decimals makes FEXCHANGERATE show 6 places.
            long exchangeTypeId = this.Model.GetBaseDataID("FEXCHANGETYPE");
            int exchangeDecimal = CommonServiceHelper.GetExchangeRateTypeDecimal(this.Context, exchangeTypeId);
            var appearance =
                (DecimalFieldAppearance)View.GetFieldEditor<FieldEditor>("FEXCHANGERATE", 0).ControlAppearance;
            // SetScale changes how many decimals the field's appearance shows, and UpdateView then
            // redraws the field with it.
            View.StyleManager.SetScale(appearance, (short)exchangeDecimal);
            View.UpdateView("FEXCHANGERATE");
        }

        /// <summary>
        /// 设置结算方式的默认值
        /// </summary>
        /// <param name="row">行数</param>
        protected void Setdefaultfsettletypeidvalue(int row)
        {
            // settletypedata acts as a cache: once a query returns rows, later calls reuse the
            // first FID without querying. An empty result is queried again on the next call.
            if (this.settletypedata == null || this.settletypedata.Count == 0)
            {
                // 获取默认的结算方式
                QueryBuilderParemeter queryParam = new QueryBuilderParemeter()
                {
                    FormId = "BD_SETTLETYPE",
                    SelectItems = SelectorItemInfo.CreateItems("FID"),
                    FilterClauseWihtKey =
                        string.Format(@"FISDEFAULT='1' AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' ")
                };

                this.settletypedata = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParam);
                // With no matching default settle type, the row is left unchanged and nothing
                // usable is cached.
                if (this.settletypedata.Count > 0)
                {
                    this.Model.SetValue("FSETTLETYPEID", this.settletypedata[0]["FID"], row);
                }
            }
            else
            {
                this.Model.SetValue("FSETTLETYPEID", this.settletypedata[0]["FID"], row);
            }
        }

        /// <summary>
        /// 设置银行账号默认值
        /// </summary>
        /// <param name="row"></param>
        /// <param name="faccounttype">账户类别</param>
        protected void Setdefaultaccountidvalue(int row,long faccounttype =0)
        {
            // Looks for a default bank account used by the header funds org whose FACCOUNTTYPE
            // equals faccounttype. Rows with FInOrOut '1' are excluded, and the query also filters
            // on document and forbid status.
            QueryBuilderParemeter queryParam = new QueryBuilderParemeter()
            {
                FormId = "CN_BANKACNT",
                SelectItems = SelectorItemInfo.CreateItems("FBANKACNTID"),
                FilterClauseWihtKey = string.Format(
                    "FISDEFAULTBANK='1' AND FInOrOut <>'1' AND  FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FUSEORGID ={0} AND FACCOUNTTYPE ='{1}'"
                    , this.Model.GetValue<long>("FFundsOrgID", 0, 0)
                    , faccounttype)
            };

            DynamicObjectCollection queryData =
                QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParam);

            // No match clears the row's account, so an account chosen for an earlier settle type
            // does not stay.
            if (queryData.Count == 0)
            {
                this.Model.SetValue("FACCOUNTID", null, row);
            }
            else
            {
                // When several accounts match, the first row returned is used.
                this.Model.SetValue("FACCOUNTID", queryData[0]["FBANKACNTID"], row);
            }
        }

        /// <summary>
        /// 根据业务类型。重算结算方式。银行账号
        /// </summary>
        protected void SetSettleTypeAndAccountByBizType()
        {
            // Rows are handled one by one. Each call resets settleTypeId to 0 first, so no value
            // carries over from one row to the next.
            long settleTypeId = 0;

            int rowCount = this.Model.GetEntryRowCount("FLINKPAYBILLENTRY");

            for (int i = 0; i < rowCount; i++)
            {
                DynamicObject bankInfo;
                bool ret = this.GetSettleTypeAndAccountByBizType(i, out settleTypeId, out bankInfo);

                // 自动带出结算方式为空时，按照业务类型的结算方式重新带出结算方式
                DynamicObject currentSettleDy = this.Model.GetValue("FSETTLETYPEID", i) as DynamicObject;
                // A positive settle type from the counterparty replaces the row's value unless the
                // current settle type has TYPE "3", which is kept. A row with no settle type
                // always takes it.
                if (settleTypeId > 0)
                {
                    if ((currentSettleDy != null && currentSettleDy["TYPE"].ToString() != "3") || currentSettleDy == null)
                    {
                        this.Model.SetValue("FSETTLETYPEID", settleTypeId, i);
                    }
                }

                // Bank details are copied only when the counterparty lookup reports success,
                // although a settle type may still have been applied above when it did not.
                if (!ret)
                {
                    continue;
                }

                this.UpdateAccountByBizType(bankInfo, i);
            }
        }

        /// <summary>
        /// 新行更新银行账号
        /// </summary>
        /// <param name="row"></param>
        protected void SetSettleTypeAndAccountByNewRow(int row)
        {
            long settleTypeId = 0;

            DynamicObject bankInfo;

            // This is the single-row form of SetSettleTypeAndAccountByBizType for freshly created
            // rows, using the same TYPE "3" rule and the same success check.
            bool ret = this.GetSettleTypeAndAccountByBizType(row, out settleTypeId, out bankInfo);

            // 自动带出结算方式为空时，按照业务类型的结算方式重新带出结算方式
            DynamicObject currentSettleDy = this.Model.GetValue("FSETTLETYPEID", row) as DynamicObject;
            if (settleTypeId > 0)
            {
                if ((currentSettleDy != null && currentSettleDy["TYPE"].ToString() != "3") || currentSettleDy == null)
                {
                    this.Model.SetValue("FSETTLETYPEID", settleTypeId, row);
                }
            }

            if (!ret)
            {
                return;
            }

            this.UpdateAccountByBizType(bankInfo, row);
        }

        /// <summary>
        /// 根据业务类型获取分录结算方式
        /// </summary>
        /// <param name="i"></param>
        /// <param name="settleTypeId"></param>
        /// <param name="bankInfo"></param>
        /// <returns></returns>
        private bool GetSettleTypeAndAccountByBizType(int i, out long settleTypeId, out DynamicObject bankInfo)
        {
            // Returns false with outputs 0 and null unless the row's unit type is BD_Supplier,
            // BD_Customer or BD_Empinfo (matched ignoring case) and a unit id above 0 is set.
            bool ret = false;
            settleTypeId = 0;
            bankInfo = null;
            var rectUnitType = Convert.ToString(this.Model.GetValue("FRECTUNITTYPE", i));
            long rectUnitID = this.Model.GetBaseDataID("FRECTUNIT", i);
            if (!StringUtils.EqualsIgnoreCase(rectUnitType, "BD_Supplier") &&
                !StringUtils.EqualsIgnoreCase(rectUnitType, "BD_Customer") &&
                !StringUtils.EqualsIgnoreCase(rectUnitType, "BD_Empinfo"))
            {
                return ret;
            }

            if (rectUnitID <= 0)
            {
                return ret;
            }

            // The unit's full record is loaded through the form metadata named by the unit type
            // string, so that string serves as the form id.
            var fromMetaData = MetaDataServiceHelper.GetFormMetaData(this.Context, rectUnitType);
            var recUnitData = BusinessDataServiceHelper.LoadSingle(
                                                     this.Context,
                                                     rectUnitID,
                                                     fromMetaData.BusinessInfo.GetDynamicObjectType());

            // A unit record that cannot be loaded gives false, with the outputs still 0 and null.
            if (ObjectUtils.IsNullOrEmpty(recUnitData))
            {
                return ret;
            }

            K3.FIN.Business.PlugIn.AbstractARAPPlugIn.SettleTypeAndAccount recUnit = new K3.FIN.Business.PlugIn.AbstractARAPPlugIn.SettleTypeAndAccount(rectUnitType, recUnitData);
            // SettleTypeAndAccount decides the settle type, the bank info and the returned flag
            // from the loaded record.
            ret = recUnit.GetSettleTypeAndAccountByBizType(ref settleTypeId, ref bankInfo);

            return ret;
        }

        /// <summary>
        /// 根据业务类型更新银行账号
        /// </summary>
        /// <param name="bankInfo"></param>
        /// <param name="i"></param>
        public virtual void UpdateAccountByBizType(DynamicObject bankInfo, int i)
        {
            // Keys of the counterparty bank fields on the row; the same keys are cleared, filled
            // and redrawn below.
            string bankAccountKey = "FOPPOSITEBANKACCOUNT";
            string accountNameKey = "FOPPOSITECCOUNTNAME";
            string bankNameKey = "FOPPOSITEBANKNAME";

            // No bank info clears the counterparty bank, SWIFT and location fields on the row, so
            // details from a former counterparty are not left behind.
            if (ObjectUtils.IsNullOrEmpty(bankInfo))
            {
                this.Model.SetValue(bankAccountKey, null, i);
                this.Model.SetValue(accountNameKey, null, i);
                this.Model.SetValue(bankNameKey, null, i);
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
                this.View.UpdateView(bankAccountKey);
                this.View.UpdateView(accountNameKey);
                this.View.UpdateView(bankNameKey);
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

            string rectUnitType = Convert.ToString(this.Model.GetValue("FRECTUNITTYPE", i));
            // Property names differ by unit type. Suppliers and employees use BankCode, BankHolder
            // and OpenBankName, while customers use upper-case names, and only suppliers also fill
            // FSWIFTCODE.
            if (StringUtils.EqualsIgnoreCase(rectUnitType, "BD_Supplier"))
            {
                this.Model.SetValue(bankAccountKey, Convert.ToString(bankInfo["BankCode"]), i);
                this.Model.SetValue(accountNameKey, Convert.ToString(bankInfo["BankHolder"]), i);
                this.Model.SetValue(bankNameKey, Convert.ToString(bankInfo["OpenBankName"]), i);
                this.Model.SetValue("FSWIFTCODE", Convert.ToString(bankInfo["SWIFTCODE"]), i);
            }
            else if (StringUtils.EqualsIgnoreCase(rectUnitType, "BD_Customer"))
            {
                this.Model.SetValue(bankAccountKey, Convert.ToString(bankInfo["BANKCODE"]), i);
                this.Model.SetValue(accountNameKey, Convert.ToString(bankInfo["ACCOUNTNAME"]), i);
                this.Model.SetValue(bankNameKey, Convert.ToString(bankInfo["OPENBANKNAME"]), i);
            }
            else if (StringUtils.EqualsIgnoreCase(rectUnitType, "BD_Empinfo"))
            {
                this.Model.SetValue(bankAccountKey, Convert.ToString(bankInfo["BankCode"]), i);
                this.Model.SetValue(accountNameKey, Convert.ToString(bankInfo["BankHolder"]), i);
                this.Model.SetValue(bankNameKey, Convert.ToString(bankInfo["OpenBankName"]), i);
            }

            //SCP银行账户，收款类型	
            this.Model.SetValue("FBankTypeRec", Convert.ToInt64(bankInfo["BankTypeRec_id"]), i);
            this.Model.SetValue("FOpenAddressRec", Convert.ToString(bankInfo["OpenAddressRec"]), i);
            this.Model.SetValue("FCNAPS", Convert.ToString(bankInfo["CnAps"]), i);

            // Location fields come from the BankDetail object when it is present; otherwise they
            // are cleared, so no old location remains.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(bankInfo["BankDetail"]))
            {
                this.Model.SetValue("FNProvince", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["Province"]), i);
                this.Model.SetValue("FNCity", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["City"]), i);
                this.Model.SetValue("FNDistrict", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["District"]), i);
                this.Model.SetValue("FCountry", Convert.ToString((bankInfo["BankDetail"] as DynamicObject)["Country"]), i);
                this.Model.SetValue("FBankDetail", Convert.ToString(bankInfo["BankDetail_id"]), i);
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
            this.View.UpdateView(bankAccountKey);
            this.View.UpdateView(accountNameKey);
            this.View.UpdateView(bankNameKey);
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
        /// 复制单据后触发金额字段的值更新
        /// </summary>
        protected  void RaiseChangeDataAfterCopyData()
        {
            // Only bills created by copying re-raise rules; every other opening returns at once.
            if (this.View.OpenParameter.CreateFrom != CreateFrom.CopyBill)
            {
                return;
            }
            var linkPaybillEntity = this.View.BusinessInfo.GetEntity("FLINKPAYBILLENTRY");
            // The header total rule runs first, then the FAMOUNTFOR rule runs row by row against
            // each row's own data object, so values derived from these amounts are recalculated
            // for the copy.
            this.View.RuleContainer.RaiseDataChanged("FPAYTOTALAMOUNTFOR", this.Model.DataObject, new BOSActionExecuteContext(this.View));
            for (int i = 0; i < this.Model.GetEntryRowCount("FLINKPAYBILLENTRY"); i++)
            {
                this.View.RuleContainer.RaiseDataChanged("FAMOUNTFOR", this.Model.GetEntityDataObject(linkPaybillEntity, i), new BOSActionExecuteContext(this.View));
            }
        }
        #endregion
    }
}
