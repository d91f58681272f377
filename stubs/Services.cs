// Stand-in for the K3 Cloud platform's services (Kingdee.BOS.ServiceHelper and friends): each answers
// from the tables of the Context's store; the comment on each names the table it reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{
    public static class TimeServiceHelper
    {
        /// <summary>The server's time: the clock of this machine.</summary>
        public static DateTime GetSystemDateTime(Context ctx) => DateTime.Now;
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Core.Permission;
    using Kingdee.BOS.Core.SqlBuilder;

    public static class SystemParameterServiceHelper
    {
        /// <summary>A parameter of a form (or category) for an org and book (BOS_SysParameter: FCATEGORY, FORGID,
        /// FACCTBOOKID, FKEY, FVALUE); an org's own value first, then the value for every org (FORGID 0).</summary>
        public static object GetParamter(Context ctx, long orgId, long bookId, string formId, string key, long defaultValue = 0L)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "BOS_SysParameter",
                SelectItems = SelectorItemInfo.CreateItems("FVALUE"),
                FilterClauseWihtKey = string.Format("FCATEGORY = '{0}' AND FKEY = '{1}' AND FACCTBOOKID = {2} AND FORGID IN ({3}, 0)", formId, key, bookId, orgId),
                OrderByClauseWihtKey = "FORGID DESC"
            });
            return rows.Count == 0 ? null : rows[0]["FVALUE"];
        }
    }

    public static class PermissionServiceHelper
    {
        /// <summary>Whether the user holds a function permission item on a form in any org (BOS_Permission).</summary>
        public static PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItem) =>
            new PermissionAuthResult { Passed = Kingdee.K3.FIN.ServiceHelper.CommonServiceHelper.GetPermissionOrgIdList(ctx, businessObject.Id, permissionItem).Count > 0 };
    }

    public static class OrganizationServiceHelper
    {
        /// <summary>The orgs related to an org by a business relation type (ORG_BizRelation FBRTYPEID, entries
        /// t_org_bizrelationEntry FORGID, FRELATIONORGID, FISDEFAULT), the default relation first.</summary>
        public static object[] GetOrgByBizRelationship(Context ctx, long orgId, long bizRelationType, bool includeSelf, bool defaultFirst)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "ORG_BizRelation",
                SelectItems = SelectorItemInfo.CreateItems("FRELATIONORGID"),
                FilterClauseWihtKey = string.Format("FBRTYPEID = {0} AND FORGID = {1}", bizRelationType, orgId),
                OrderByClauseWihtKey = defaultFirst ? "FISDEFAULT DESC, FRELATIONORGID" : "FRELATIONORGID"
            });
            var orgs = rows.Select(r => Convert.ToInt64(r["FRELATIONORGID"])).Distinct().ToList();
            if (includeSelf && !orgs.Contains(orgId)) orgs.Insert(0, orgId);
            return orgs.Cast<object>().ToArray();
        }

        /// <summary>The orgs where the user may create a form's bills (BOS_Permission, the create item).</summary>
        public static DynamicObject[] GetCreateOrg(Context ctx, string formId, string permissionItem) =>
            Kingdee.K3.FIN.ServiceHelper.CommonServiceHelper.GetPermissionOrgIdList(ctx, formId, permissionItem)
                .Select(id => Store.LoadReference(ctx, "ORG_Organizations", id)).Where(o => o != null).ToArray();

        /// <summary>Whether base data was issued (allotted) to the orgs: the stand-in holds no allotments.</summary>
        public static bool IsIssueData(Context ctx, BusinessInfo info, string pkIds, List<long> orgIds) => false;
    }

    public static class BaseDataServiceHelper
    {
        /// <summary>The references held to base-data records (BOS_DataRef: FFORMID, FDATAID, FREFFORMID).</summary>
        public static Kingdee.BOS.Core.Base.Object.BaseDataRefResult[] GetBaseDataRefInfo(Context ctx, string formId, object[] ids, Type idType, object option)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "BOS_DataRef",
                SelectItems = SelectorItemInfo.CreateItems("FDATAID,FREFFORMID"),
                FilterClauseWihtKey = string.Format("FFORMID = '{0}' AND FDATAID IN ({1})", formId, ids.Length == 0 ? "NULL" : string.Join(",", ids.Select(i => "'" + i + "'")))
            });
            return rows.Select(r => new Kingdee.BOS.Core.Base.Object.BaseDataRefResult { DataId = Convert.ToString(r["FDATAID"]), RefFormId = Convert.ToString(r["FREFFORMID"]) }).ToArray();
        }
    }

    public static class UserParamterServiceHelper
    {
        /// <summary>A user's parameters of a form (BOS_UserParameter: FUSERID, FFORMID, FKEY, FVALUE); null when none.</summary>
        public static DynamicObject Load(Context ctx, BusinessInfo info, long userId, string formId, string parameterKey)
        {
            var rows = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = "BOS_UserParameter", SelectItems = SelectorItemInfo.CreateItems("FKEY,FVALUE"), FilterClauseWihtKey = string.Format("FUSERID = {0} AND FFORMID = '{1}'", userId, formId) });
            if (rows.Count == 0) return null;
            var obj = new DynamicObject();
            foreach (var r in rows)
            {
                obj.DynamicObjectType.Properties.Add(new DynamicProperty { Name = Convert.ToString(r["FKEY"]) });
                obj[Convert.ToString(r["FKEY"])] = r["FVALUE"];
            }
            return obj;
        }
    }
}

namespace Kingdee.BOS.Core.Permission
{
    public class BusinessObject
    {
        public string Id { get; set; }
        public string SubSystemId { get; set; }
        public int PermissionControl { get; set; }
    }

    public class PermissionAuthResult
    {
        public bool Passed { get; set; }
    }
}

namespace Kingdee.BOS.Core.Base.Object
{
    public class BaseDataRefResult
    {
        public string DataId { get; set; }
        public string RefFormId { get; set; }
    }
}

namespace Kingdee.BOS.Core.ShareCenter.PlugIn.Args
{
    public class ASCImageInContext
    {
        public string ObjectTypeId { get; set; }
        public string ObjectKeyValue { get; set; }
    }

    public class ASCImageDynamicData
    {
        public string ObjectBillNo { get; set; }
        public string Scan { get; set; }
        public string User { get; set; }
        public string Date { get; set; }
        public string Amount { get; set; }
    }

    public class ASCImageStartScanInArgs
    {
        public ASCImageInContext InContext { get; } = new ASCImageInContext();
        public ASCImageDynamicData DynamicData { get; } = new ASCImageDynamicData();
    }

    public class ASCImageStartScanEventArgs
    {
        public List<ASCImageStartScanInArgs> InList { get; } = new List<ASCImageStartScanInArgs>();
    }
}

namespace Kingdee.BOS.Workflow.ServiceHelper
{
    using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
    using Kingdee.BOS.ServiceHelper;

    /// <summary>The imaging service (影像共享中心). A stand-in for its server: it records each scan request
    /// in the store (ASC_ScanRequest: FOBJECTTYPEID, FOBJECTKEYVALUE, FBILLNO, FSCAN, FUSER, FDATE, FAMOUNT).</summary>
    public static class ShareCenterServiceHelper
    {
        public static void InvokeStartScan(Context ctx, ASCImageStartScanEventArgs args)
        {
            foreach (var arg in args.InList)
            {
                Store.Insert(ctx, "ASC_ScanRequest", new Dictionary<string, object>
                {
                    ["FOBJECTTYPEID"] = arg.InContext.ObjectTypeId,
                    ["FOBJECTKEYVALUE"] = arg.InContext.ObjectKeyValue,
                    ["FBILLNO"] = arg.DynamicData.ObjectBillNo,
                    ["FSCAN"] = arg.DynamicData.Scan,
                    ["FUSER"] = arg.DynamicData.User,
                    ["FDATE"] = arg.DynamicData.Date,
                    ["FAMOUNT"] = arg.DynamicData.Amount
                });
            }
        }
    }
}

namespace Kingdee.BOS.Core.Enums
{
    public enum DocumentStatus { Z, A, B, C, D }

    public static class BOSEnums
    {
        public enum Enu_RoundType { Round = 1, RoundUp = 2, RoundDown = 3 }
        public enum Enu_ListType { List = 1, BaseData = 2 }
    }
}

namespace Kingdee.BOS.Core.Util
{
    using Kingdee.BOS.Core.Enums;

    public static class FieldFormatterUtil
    {
        /// <summary>Rounds to the digits by the rounding type: half away from zero, up or down.</summary>
        public static decimal MathRound(decimal value, BOSEnums.Enu_RoundType roundType, int digits)
        {
            decimal factor = (decimal)Math.Pow(10, digits);
            switch (roundType)
            {
                case BOSEnums.Enu_RoundType.RoundUp: return Math.Sign(value) * Math.Ceiling(Math.Abs(value) * factor) / factor;
                case BOSEnums.Enu_RoundType.RoundDown: return Math.Sign(value) * Math.Floor(Math.Abs(value) * factor) / factor;
                default: return Math.Round(value, digits, MidpointRounding.AwayFromZero);
            }
        }
    }
}

namespace Kingdee.BOS.Core
{
    public static class FormConst
    {
        public const string MASTER_ID = "msterID";
    }
}
