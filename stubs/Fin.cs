// Stand-in for the product's finance common layer (Kingdee.K3.FIN.Core, Kingdee.K3.FIN.ServiceHelper,
// Kingdee.K3.FIN.Business.PlugIn): small working replacements that compute from the data in the
// Context's store. The comment on each names the table it reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.FIN.Core
{
    public static class SystemParaKeyConst
    {
        public const string CN_EDITEXCHANGEBYMANUALLY = "FEDITEXCHANGEBYMANUALLY";
        public const string SC_FIsFromBank = "FIsFromBank";
        public const string SC_FFundsControl = "FFundsControl";
    }

    public static class EnumCtgType
    {
        public const string CN = "CN";
    }

    /// <summary>The settle status of the cashier's notes (CN_BILLRECEIVABLE FSETTLESTATUS).</summary>
    public enum SettleStatus
    {
        Settled = 0,
        PartSettled = 4
    }

    /// <summary>The business type of a receipt/payment purpose (CN_RECPAYPURPOSE FBUSINESSTYPE).</summary>
    public enum RecPayPurposeBusinessType
    {
        Other = 0,
        AR = 1,
        AP = 2,
        BankLoanPayables = 3
    }

    public static class BillExtension
    {
        /// <summary>The id of a base-data field's value (0 when empty).</summary>
        public static long GetBaseDataID(this IDataModel model, string key, int row = -1)
        {
            var value = model.GetValue(key, row);
            if (value is DynamicObject d) value = d["Id"];
            long id;
            return long.TryParse(Convert.ToString(value), out id) ? id : 0;
        }
    }

    public static class FINCommonFunc
    {
        /// <summary>The record of a base-data form by id (the form's table).</summary>
        public static object GetDynamicObject(Context ctx, long id, string formId) => Store.LoadReference(ctx, formId, id);
    }
}

namespace Kingdee.K3.FIN.Core.Object.WB
{
    public class BalanceQueryResult
    {
        public string AccNo { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrentBalance { get; set; }
    }
}

namespace Kingdee.K3.FIN.ServiceHelper
{
    using Kingdee.K3.FIN.Core.Object.WB;

    public static class CommonServiceHelper
    {
        /// <summary>The main accounting book of an org (BD_AccountBook: FACCTORGID, FCURRENCYID,
        /// FEXCHANGERATETYPE, FISMAINBOOK): {"FCyForID": currency, "FRateType": rate type}; empty when none.</summary>
        public static JSONObject GetDefCurrencyAndExchangeTypeByBizOrgID(Context ctx, long orgId, long bookId = 0)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "BD_AccountBook",
                SelectItems = SelectorItemInfo.CreateItems("FID,FCURRENCYID,FEXCHANGERATETYPE"),
                FilterClauseWihtKey = bookId > 0 ? string.Format("FID = {0}", bookId) : string.Format("FACCTORGID = {0} AND FISMAINBOOK = '1'", orgId),
                OrderByClauseWihtKey = "FID"
            });
            var json = new JSONObject();
            if (rows.Count == 0) return json;
            json["FCyForID"] = rows[0]["FCURRENCYID"];
            json["FRateType"] = rows[0]["FEXCHANGERATETYPE"];
            json["FBookID"] = rows[0]["FID"];
            return json;
        }

        /// <summary>The rate from one currency to another of a rate type on a date (BD_Rate: FCYFORID, FCYTOID,
        /// FRATETYPEID, FBEGDATE, FENDDATE, FEXCHANGERATE); 1 within a currency, 0 when none holds.</summary>
        public static decimal GetExchangeBusRate(Context ctx, long fromCurrency, long toCurrency, long rateType, DateTime date)
        {
            if (fromCurrency == toCurrency) return 1m;
            string day = date.ToString("yyyy-MM-dd HH:mm:ss");
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "BD_Rate",
                SelectItems = SelectorItemInfo.CreateItems("FEXCHANGERATE"),
                FilterClauseWihtKey = string.Format("FCYFORID = {0} AND FCYTOID = {1} AND FRATETYPEID = {2} AND FBEGDATE <= '{3}' AND (FENDDATE IS NULL OR FENDDATE >= '{3}')", fromCurrency, toCurrency, rateType, day),
                OrderByClauseWihtKey = "FBEGDATE DESC"
            });
            return rows.Count == 0 ? 0m : Convert.ToDecimal(rows[0]["FEXCHANGERATE"]);
        }

        /// <summary>The decimals of a rate type (BD_RateType FDIGITS).</summary>
        public static int GetExchangeRateTypeDecimal(Context ctx, long rateTypeId)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = "BD_RateType", SelectItems = SelectorItemInfo.CreateItems("FDIGITS"), FilterClauseWihtKey = string.Format("FID = {0}", rateTypeId) });
            return rows.Count == 0 || rows[0]["FDIGITS"] == null ? 0 : Convert.ToInt32(rows[0]["FDIGITS"]);
        }

        /// <summary>A currency's rounding (BD_Currency: FROUNDTYPE, FAMOUNTDIGITS, FPRICEDIGITS).</summary>
        public static DynamicObjectCollection GetCurrencyData(Context ctx, long currencyId) =>
            QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = "BD_Currency", SelectItems = SelectorItemInfo.CreateItems("FCURRENCYID,FROUNDTYPE,FAMOUNTDIGITS,FPRICEDIGITS"), FilterClauseWihtKey = string.Format("FCURRENCYID = {0}", currencyId) });

        /// <summary>A parameter of a category (CN ...) for an org and book (BOS_SysParameter: FCATEGORY,
        /// FORGID, FACCTBOOKID, FKEY, FVALUE); empty when unset.</summary>
        public static string GetParamterByCtgOrgAcct(Context ctx, string category, long bookId, long orgId, string key) =>
            Convert.ToString(SystemParameterServiceHelper.GetParamter(ctx, orgId, bookId, category, key)) ?? string.Empty;

        /// <summary>The orgs whose parameter of a category is set (the cashier start date: BOS_SysParameter).</summary>
        public static List<long> GetOrgsWithStartDate(Context ctx, string category, string key, long bookId = 0, bool includeUnStarted = false)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "BOS_SysParameter",
                SelectItems = SelectorItemInfo.CreateItems("FORGID"),
                FilterClauseWihtKey = string.Format("FCATEGORY = '{0}' AND FKEY = '{1}' AND FACCTBOOKID = {2} AND IFNULL(FVALUE, '') <> ''", category, key, bookId),
                OrderByClauseWihtKey = "FORGID"
            });
            return rows.Select(r => Convert.ToInt64(r["FORGID"])).Distinct().ToList();
        }

        public static bool IsExistOrgHadBeenStartedDate(Context ctx, string category, long bookId, string key) => GetOrgsWithStartDate(ctx, category, key, bookId).Count > 0;

        /// <summary>Every org (ORG_Organizations) with its cashier start date (FSTARTDATE, empty when not started).</summary>
        public static DynamicObjectCollection GetOrgInfo(Context ctx, string category)
        {
            var orgs = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = "ORG_Organizations", SelectItems = SelectorItemInfo.CreateItems("FORGID,FNUMBER,FNAME") });
            foreach (var org in orgs)
            {
                string start = GetParamterByCtgOrgAcct(ctx, category, 0, Convert.ToInt64(org["FORGID"]), "CNStartDate");
                org["FSTARTDATE"] = string.IsNullOrEmpty(start) ? null : start;
            }
            return orgs;
        }

        /// <summary>Whether an org has ended its initialisation in a category (BOS_SysParameter key "EndInitial").</summary>
        public static bool IsEndInit(Context ctx, string category, long orgId)
        {
            var value = GetParamterByCtgOrgAcct(ctx, category, 0, orgId, "EndInitial");
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The latest cashier closing of each org that closed a period (CN_CloseAcct: FORGID, FCLOSEDATE),
        /// as rows of FPAYORGID and FCLOSEDATE.</summary>
        public static DynamicObjectCollection GetCNLatestCloseAcctDate(Context ctx, List<long> orgIds)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "CN_CloseAcct",
                SelectItems = SelectorItemInfo.CreateItems("FORGID,FCLOSEDATE"),
                FilterClauseWihtKey = orgIds.Count == 0 ? "1 = 2" : string.Format("FORGID IN ({0})", string.Join(",", orgIds)),
                OrderByClauseWihtKey = "FORGID, FCLOSEDATE DESC"
            });
            var latest = new DynamicObjectCollection();
            foreach (var row in rows.GroupBy(r => Convert.ToInt64(r["FORGID"])).Select(g => g.First()))
            {
                var item = new DynamicObject();
                item["FPAYORGID"] = row["FORGID"];
                item["FCLOSEDATE"] = row["FCLOSEDATE"];
                latest.Add(item);
            }
            return latest;
        }

        /// <summary>The orgs where the user holds a permission item on a form (BOS_Permission: FUSERID,
        /// FFORMID, FPERMITEM, FORGID).</summary>
        public static List<long> GetPermissionOrgIdList(Context ctx, string formId, string permissionItem)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "BOS_Permission",
                SelectItems = SelectorItemInfo.CreateItems("FORGID"),
                FilterClauseWihtKey = string.Format("FUSERID = {0} AND FFORMID = '{1}' AND FPERMITEM = '{2}'", ctx.UserId, formId, permissionItem),
                OrderByClauseWihtKey = "FORGID"
            });
            return rows.Select(r => Convert.ToInt64(r["FORGID"])).Distinct().ToList();
        }

        /// <summary>The default scan point of an org (ASC_ScanPoint: FID, FORGID, FISDEFAULT); 0 when none.</summary>
        public static long GeiDefaultScanPointByOrg(Context ctx, long orgId)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = "ASC_ScanPoint", SelectItems = SelectorItemInfo.CreateItems("FID"), FilterClauseWihtKey = string.Format("FORGID = {0} AND FISDEFAULT = '1'", orgId), OrderByClauseWihtKey = "FID" });
            return rows.Count == 0 ? 0 : Convert.ToInt64(rows[0]["FID"]);
        }

        public static DateTime GetSystemTime(Context ctx) => TimeServiceHelper.GetSystemDateTime(ctx);
    }

    public static class AccessServiceHelper
    {
        public const string ViewPermissionItem = "6e44119a58cb4a8e86f6c385e14a17ad";

        /// <summary>Whether the user holds a permission item on a form in an org (BOS_Permission).</summary>
        public static bool PermissionAuthEx(Context ctx, string subSystemId, string formId, string permissionItem, long orgId) =>
            CommonServiceHelper.GetPermissionOrgIdList(ctx, formId, permissionItem).Contains(orgId);

        public static bool PermissionAuthExView(Context ctx, string subSystemId, string formId, long orgId) =>
            PermissionAuthEx(ctx, subSystemId, formId, ViewPermissionItem, orgId);
    }

    public static class CNOpenServiceHelper
    {
        /// <summary>The cashier's balances of a bank account in an org (CN_BankAcntBalance: FORGID,
        /// FBANKACNTID, FCURRENCYID, FAMOUNT).</summary>
        public static DynamicObjectCollection GetBankAccountBalance(Context ctx, long orgId, long bankAcntId) =>
            QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "CN_BankAcntBalance",
                SelectItems = SelectorItemInfo.CreateItems("FBANKACNTID,FCURRENCYID,FAMOUNT"),
                FilterClauseWihtKey = string.Format("FBANKACNTID = {0}{1}", bankAcntId, orgId > 0 ? " AND FORGID = " + orgId : "")
            });
    }

    /// <summary>The bank link (银企互联). A stand-in for the bank's server: it answers from the balances
    /// it holds (WB_BankBalance: FACCNO, FCURRENCYCODE, FBALANCE).</summary>
    public static class WBOpenServiceHelper
    {
        public static List<BalanceQueryResult> QueryBalanceForBankAcct(Context ctx, Dictionary<string, List<string>> accountsByCurrency)
        {
            var result = new List<BalanceQueryResult>();
            foreach (var kv in accountsByCurrency)
            {
                foreach (var accNo in kv.Value)
                {
                    var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = "WB_BankBalance", SelectItems = SelectorItemInfo.CreateItems("FBALANCE"), FilterClauseWihtKey = string.Format("FACCNO = '{0}' AND FCURRENCYCODE = '{1}'", accNo, kv.Key) });
                    if (rows.Count > 0) result.Add(new BalanceQueryResult { AccNo = accNo, CurrencyCode = kv.Key, CurrentBalance = Convert.ToString(rows[0]["FBALANCE"], CultureInfo.InvariantCulture) });
                }
            }
            return result;
        }
    }
}

namespace Kingdee.K3.FIN.Business.PlugIn
{
    using Kingdee.K3.FIN.ServiceHelper;

    public static class BaseFunction
    {
        /// <summary>Opens a dynamic form as a child of the view, with custom parameters.</summary>
        public static void OpenDynamicForm(Context ctx, IDynamicFormView view, string formId, Dictionary<string, string> parameters)
        {
            var param = new DynamicFormShowParameter { FormId = formId, ParentPageId = view.PageId };
            param.OpenStyle.ShowType = ShowType.Modal;
            foreach (var kv in parameters) param.CustomParams[kv.Key] = kv.Value;
            view.ShowForm(param);
        }

        /// <summary>Opens a form's list for the orgs the user may view; none: the message.</summary>
        public static void OpenBillList(List<long> orgIds, string noPermissionMessage, string formId, Dictionary<string, string> parameters, Context ctx, IDynamicFormView view, bool isolationOrg)
        {
            if (!orgIds.Any(org => AccessServiceHelper.PermissionAuthExView(ctx, view.OpenParameter.SubSystemId, formId, org)))
            {
                view.ShowWarnningMessage(noPermissionMessage);
                return;
            }
            var param = new ListShowParameter { FormId = formId, ParentPageId = view.PageId, IsIsolationOrg = isolationOrg };
            param.OpenStyle.ShowType = ShowType.MainNewTabPage;
            foreach (var kv in parameters) param.CustomParams[kv.Key] = kv.Value;
            view.ShowForm(param);
        }

        /// <summary>One field of a form's rows that pass a filter.</summary>
        public static DynamicObjectCollection GetBasePerpty(Context ctx, string formId, string fieldKey, string filter) =>
            QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = formId, SelectItems = SelectorItemInfo.CreateItems(fieldKey), FilterClauseWihtKey = filter });

        /// <summary>Shows the bank receipts (WB_RecBankTradeDetail) of the bill in the view (of a list: the selected bill).</summary>
        public static void ShowReceiptBill(IDynamicFormView view)
        {
            var param = new ListShowParameter { FormId = "WB_RecBankTradeDetail", ParentPageId = view.PageId };
            param.OpenStyle.ShowType = ShowType.MainNewTabPage;
            param.CustomParams["SRCBILLFORMID"] = view.BillBusinessInfo.GetForm().Id;
            param.CustomParams["SRCBILLID"] = Convert.ToString(view.Model.GetPKValue() ?? (view as IListView)?.SelectedRowsInfo.FirstOrDefault()?.PrimaryKeyValue);
            view.ShowForm(param);
        }
    }
}

namespace Kingdee.K3.FIN.Business.PlugIn.AbstractARAPPlugIn
{
    /// <summary>The default settle type and default bank row of a supplier, customer or employee: the
    /// unit's FSETTLETYPEID and the row of its bank entry (the entry named *BANK*) marked FISDEFAULT (else the first row).</summary>
    public class SettleTypeAndAccount
    {
        private readonly string unitType;
        private readonly DynamicObject unit;

        public SettleTypeAndAccount(string unitType, DynamicObject unit)
        {
            this.unitType = unitType;
            this.unit = unit;
        }

        public bool GetSettleTypeAndAccountByBizType(ref long settleTypeId, ref DynamicObject bankInfo)
        {
            if (unit == null) return false;
            var settleType = unit["FSETTLETYPEID"];
            if (settleType is DynamicObject d) settleType = d["Id"];
            long id;
            if (long.TryParse(Convert.ToString(settleType), out id)) settleTypeId = id;
            var banks = unit.PropertyNames.Where(n => n.IndexOf("BANK", StringComparison.OrdinalIgnoreCase) >= 0).Select(n => unit[n]).OfType<DynamicObjectCollection>().FirstOrDefault(c => c.Count > 0);
            bankInfo = banks?.FirstOrDefault(r => Convert.ToString(r["FISDEFAULT"]) == "1" || Equals(r["FISDEFAULT"], true)) ?? banks?.FirstOrDefault();
            return true;
        }
    }
}
