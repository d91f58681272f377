/*
 * Base plug-in for fund-management bills that keeps organization, local currency, exchange-rate
 * type, exchange rate and entry row count consistent. Subclasses override InitKeyValue, which
 * OnInitialize calls before binding, to change orgFieldKey or set entryKey. On binding (except the
 * first binding of a copied bill) and on organization changes, SetLocCurrencyAndExchangeType fills
 * the main-book currency and rate type from the organization's defaults and then computes the
 * rate. Currency or date changes only recompute the rate. After each of these,
 * ControlExchangeRateByPara enables or locks the rate field from the organization's manual-edit
 * parameter. FORGID lookups are limited to permitted organizations, and FCount tracks the rows of
 * entryKey.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn
{
    /// <summary>
    /// 资金管理单据插件基类
    /// </summary>
    [Description("资金管理单据插件基类")]
    public abstract class ScBillEditBase : AbstractBillPlugIn
    {
        /// <summary>
        /// 核心组织字段标识
        /// </summary>
        protected string orgFieldKey = "FFundsOrgID";
        /// <summary>
        /// Field keys are plain protected fields so a subclass can repoint them in InitKeyValue.
        /// </summary>
        protected string FCURRENCYID = "FCURRENCYID";
        protected string FMAINBOOKID = "FMAINBOOKID";
        protected string FEXCHANGETYPE = "FEXCHANGETYPE";
        protected string FEXCHANGERATE = "FEXCHANGERATE";
        protected string FDate = "FDate";

        /// <summary>
        /// Stays empty unless a subclass sets it; while empty, row counting into FCount never
        /// happens.
        /// </summary>
        protected string entryKey = string.Empty;

        /// <summary>
        /// Set on the first binding of a copied bill so that later bindings run the defaulting
        /// again.
        /// </summary>
        protected bool IsCopied;

        protected string OrgFieldKey { get => orgFieldKey; set => orgFieldKey = value; }

        /// <summary>
        /// Runs in OnInitialize after base initialization; BaseRateEdit uses it to switch the
        /// organization key to FCreateOrgId.
        /// </summary>
        protected virtual void InitKeyValue() { }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            InitKeyValue();
            OrgFieldKey = orgFieldKey;
        }

        public override void BeforeBindData(System.EventArgs e)
        {
            base.BeforeBindData(e);

            // A copied bill keeps its copied currency and rate on its first binding;
            // SC_PAYSETTLEBILL always runs the defaulting even when copied.
            if (View.OpenParameter.CreateFrom != CreateFrom.Copy || IsCopied
                || StringUtils.EqualsIgnoreCase(View.BusinessInfo.GetForm().Id, "SC_PAYSETTLEBILL"))
            {
                SetLocCurrencyAndExchangeType();

                // The organization ID is read after defaulting, so the rate field's lock reflects
                // the current organization.
                ControlExchangeRateByPara(Model.GetBaseDataID(orgFieldKey), FEXCHANGERATE);
            }
            else
            {
                // Marks the copy so the next BeforeBindData takes the defaulting branch.
                IsCopied = true;
            }
        }

        public override void AfterBindData(System.EventArgs e)
        {
            base.AfterBindData(e);
            if (View.OpenParameter.CreateFrom == CreateFrom.Copy)
            {
                // For copied bills, the dependency rules tied to the organization field run
                // against the bound data on every AfterBindData.
                View.RuleContainer.RaiseDataChanged(orgFieldKey, View.Model.DataObject, new BOSActionExecuteContext(View));
            }
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // These key comparisons are case-sensitive, unlike the FORGID checks below.
            if (e.Field.Key.Equals(FCURRENCYID) || e.Field.Key.Equals(FDate))
            {
                SetExchangeRate();

                ControlExchangeRateByPara(Model.GetBaseDataID(orgFieldKey), FEXCHANGERATE);
            }
            else if (e.Field.Key.Equals(orgFieldKey))
            {
                // A new organization brings new defaults, which in turn recompute the rate before
                // the lock state is refreshed.
                SetLocCurrencyAndExchangeType();

                ControlExchangeRateByPara(Model.GetBaseDataID(orgFieldKey), FEXCHANGERATE);
            }
        }

        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // setTotalCount ignores entities other than entryKey, so only that entry's rows are
            // counted.
            this.setTotalCount(e.Entity.Key);
        }

        public override void AfterDeleteRow(AfterDeleteRowEventArgs e)
        {
            base.AfterDeleteRow(e);
            this.setTotalCount(e.EntityKey);
        }

        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);
            // Recounting before save keeps FCount right even if rows changed without the row
            // events.
            this.setTotalCount(entryKey);
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // Field keys are uppercased before comparing, so any casing of FORGID gets the
            // permission filter.
            if (e.FieldKey.ToUpperInvariant().Equals("FORGID"))
            {
                // The permitted-organization IN clause is joined to the existing lookup filter.
                e.ListFilterParameter.Filter = StringUtils.JoinFilterString(e.ListFilterParameter.Filter, OrgsWithPermission());
            }
        }

        /// <summary>
        /// Typing a number into the organization field gets the same permission filter as the
        /// lookup dialog.
        /// </summary>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            if (e.BaseDataFieldKey.ToUpperInvariant().Equals("FORGID"))
            {
                e.Filter = StringUtils.JoinFilterString(e.Filter, OrgsWithPermission());
            }
        }

        private void setTotalCount(string entryKey)
        {
            // An empty key, such as entryKey left unset, makes the count a no-op.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryKey))
            {
                return;
            }

            // Case-insensitive match to the configured entry; other entities leave FCount
            // unchanged.
            if (!StringUtils.EqualsIgnoreCase(this.entryKey, entryKey))
            {
                return;
            }

            long count = View.Model.GetEntryRowCount(entryKey);
            this.View.Model.SetValue("FCount", count);
            this.View.UpdateView("FCount");
        }

        /// <summary>
        /// 资金管理单据默认按业务组织的账簿币别和汇率类型初始化币别和汇率类型
        /// </summary>
        protected void SetLocCurrencyAndExchangeType()
        {
            // Defaults are only filled for new bills; edited or viewed bills keep their stored
            // values.
            if (View.OpenParameter.Status != OperationStatus.ADDNEW)
            {
                return;
            }

            var orgId = Model.GetBaseDataID(orgFieldKey);
            // An ID below 1 means no organization is chosen yet, so nothing is cleared or set.
            if (orgId < 1)
            {
                return;
            }

            JSONObject jsonObject = CommonServiceHelper.GetDefCurrencyAndExchangeTypeByBizOrgID(View.Context, orgId);
            object accountMainCurrencyID = null;
            object accountMainExchangeTypeID = null;
            // If the organization has no defaults, both values stay null and the main-book
            // currency and rate type are cleared.
            if (!ObjectUtils.IsNullOrEmpty(jsonObject))
            {
                accountMainCurrencyID = jsonObject["FCyForID"];
                accountMainExchangeTypeID = jsonObject["FRateType"];
            }
            this.View.Model.SetValue(FMAINBOOKID, accountMainCurrencyID);
            this.View.Model.SetValue(FEXCHANGETYPE, accountMainExchangeTypeID);

            DynamicObject objCurr = this.Model.GetValue(FCURRENCYID) as DynamicObject;
            bool isEmpty = ObjectUtils.IsNullOrEmptyOrWhiteSpace(objCurr);
            // The currency is only defaulted when empty and the bill was not drawn or pushed from
            // another bill, so a source-carried currency is kept.
            if (isEmpty
                && View.OpenParameter.CreateFrom != CreateFrom.Draw
                && View.OpenParameter.CreateFrom != CreateFrom.Push)
            {
                this.View.Model.SetValue(FCURRENCYID, accountMainCurrencyID);
            }

            // The rate is recomputed from the currency, main currency and rate type just set.
            SetExchangeRate();
        }

        protected void ControlExchangeRateByPara(long orgId, string strRateFieldKey)
        {
            // Forms without the rate field skip the lock, so subclasses without one are safe to
            // call this.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(View.BusinessInfo.GetField(strRateFieldKey)))
            {
                return;
            }

            // True only when the organization's parameter allows manual rate editing; otherwise
            // the field is locked.
            bool isEnable = this.IsEditedRateByManually(orgId);

            this.View.GetControl(strRateFieldKey).Enabled = isEnable;
            this.View.UpdateView(strRateFieldKey);
        }

        protected bool IsEditedRateByManually(long orgId, long accountBookId = 0)
        {
            // The parameter is read per organization with account book 0 unless one is passed; a
            // null result counts as false.
            var editRate = SystemParameterServiceHelper.GetParamter(this.Context, orgId, accountBookId,
                "CN_SystemParameter", SystemParaKeyConst.CN_EDITEXCHANGEBYMANUALLY, 0L);
            return editRate != null && Convert.ToBoolean(editRate);
        }

        protected void SetExchangeRate()
        {
            var currencyId = this.Model.GetBaseDataID(FCURRENCYID);
            var mainCurrencyId = this.Model.GetBaseDataID(FMAINBOOKID);
            var exchangeTypeId = this.Model.GetBaseDataID(FEXCHANGETYPE);
            // If either currency is missing, the rate is left as it is.
            if (mainCurrencyId <= 0 || currencyId <= 0)
            {
                return;
            }

            if (mainCurrencyId == currencyId)
            {
                // Same currency on both sides always means a rate of 1.
                this.View.Model.SetValue(FEXCHANGERATE, 1);
            }
            else
            {
                // Without a date value the rate is left unchanged.
                if (this.View.Model.GetValue(FDate) is DateTime date)
                {
                    // Business rate from the bill currency to the main-book currency for the
                    // chosen rate type on the bill date.
                    var fBusRate = CommonServiceHelper.GetExchangeBusRate(this.Context, currencyId, mainCurrencyId, exchangeTypeId, date);
                    this.View.Model.SetValue(FEXCHANGERATE, fBusRate);
                }
            }
        }

        protected string OrgsWithPermission()
        {
            // Permitted organization IDs for the current form and a fixed permission item.
            List<long> permissionOrgs = CommonServiceHelper.GetPermissionOrgIdList(
                this.Context, this.View.BusinessInfo.GetForm().Id, "6e44119a58cb4a8e86f6c385e14a17ad");

            var filterExp = string.Empty;

            // No permitted organizations returns an empty string, so no IN clause is built.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(permissionOrgs) || permissionOrgs.Count == 0)
            {
                return filterExp;
            }

            // For example, organizations 100 and 101 give " FORGID in (100,101)".
            return string.Format(" FORGID in ({0})", string.Join(",", permissionOrgs));
        }

        /// <summary>
        /// 获取划款账户
        /// </summary>
        /// <param name="strSourceFilter">源过滤条件</param>
        /// <param name="row">行号</param>
        /// <returns>划款账户</returns>
        public virtual string GetFaccountidFilter(string strSourceFilter, int row)
        {
            string strFilter = string.Empty;
            // Settle type is read per row, so each entry row can get a different account filter.
            DynamicObject dySsettleType = this.View.Model.GetValue<DynamicObject>("FSETTLETYPEID", row);
            if (ObjectUtils.IsNullOrEmpty(dySsettleType))
            {
                // Without a settle type the incoming filter is returned untouched.
                return strSourceFilter;
            }

            long settlecategory = Convert.ToInt64(dySsettleType["SETTLECATEGORY"]);

            // Settle category 19 limits accounts to type '1', 20 to type '2', and any other
            // category such as 5 to type '0'.
            if (settlecategory <= 20L &&
                settlecategory >= 19L)
            {
                switch (settlecategory)
                {
                    case 19L:
                        strFilter = " FACCOUNTTYPE='1'   "; break;
                    case 20L:
                        strFilter = " FACCOUNTTYPE='2'   "; break;
                    default:
                        strFilter = " FACCOUNTTYPE='0'   "; break;
                }
            }
            else
            {
                strFilter = " FACCOUNTTYPE='0'   ";
            }

            // The account-type condition is joined to the incoming filter.
            return StringUtils.JoinFilterString(strSourceFilter, strFilter);
        }

        public virtual void SetCashAccount(long fpayorgid, int row, string fieldKey)
        {
            // A positive organization looks up a default cash account; zero or negative clears the
            // field.
            if (fpayorgid > 0)
            {
                QueryBuilderParemeter queryParam = new QueryBuilderParemeter();
                queryParam.FormId = "CN_CASHACCOUNT";
                queryParam.SelectItems = SelectorItemInfo.CreateItems("FID");
                // Only cash accounts used by the pay organization and created by the current user
                // qualify.
                queryParam.FilterClauseWihtKey = string.Format(" FUSEORGID={0} and FDEFCREATORID= {1} ", fpayorgid, this.Context.UserId);
                DynamicObjectCollection cashAccounts = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParam);
                // The field is only set when the first result has a positive FID; otherwise its
                // current value stays.
                if (cashAccounts != null && cashAccounts.Count() > 0 && Convert.ToInt64(cashAccounts[0]["FID"]) > 0)
                {
                    this.View.Model.SetValue(fieldKey, cashAccounts[0]["FID"], row);
                }
            }
            else
            {
                // With no pay organization the row's field is cleared.
                this.View.Model.SetValue(fieldKey, null, row);
            }
        }

    }

}
