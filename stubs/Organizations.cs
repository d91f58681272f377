// Stand-in for the K3 Cloud platform's organisation entities (Kingdee.BOS.BusinessEntity.Organizations),
// the bill template plug-in (Kingdee.BOS.Business.Bill.PlugIn.TemplateBillEdit) and the log.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.BusinessEntity.Organizations
{
    /// <summary>An organisation read from ORG_Organizations.</summary>
    public class Organization
    {
        public Organization(DynamicObject obj)
        {
            Id = Convert.ToInt64(obj["Id"] ?? obj["FOrgID"]);
            Number = Convert.ToString(obj["Number"]);
            Name = Convert.ToString(obj["Name"]);
            OrgFunctions = Convert.ToString(obj["OrgFunctions"]);
        }
        public long Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string OrgFunctions { get; set; }
    }

    /// <summary>A business relation between organisations (ORG_BizRelation, entries t_org_bizrelationEntry).</summary>
    public class OrgBizRelation
    {
        public OrgBizRelation(DynamicObject obj)
        {
            Id = Convert.ToInt64(obj["Id"]);
            BRTypeId = Convert.ToString(obj["FBRTYPEID"] ?? obj["BRTypeId"]);
            var entries = obj["BizRelationEntry"] as DynamicObjectCollection ?? new DynamicObjectCollection();
            OrgBizRelationEntrys = entries.Select(e => new OrgBizRelationEntry(e)).ToList();
        }
        public long Id { get; set; }
        public string BRTypeId { get; set; }
        public List<OrgBizRelationEntry> OrgBizRelationEntrys { get; set; }
    }

    public class OrgBizRelationEntry
    {
        public OrgBizRelationEntry(DynamicObject obj)
        {
            OrgId = Convert.ToInt64(obj["FOrgID_Id"] ?? obj["FOrgID"]);
            RelationOrgId = Convert.ToInt64(obj["FRelationOrgID_Id"] ?? obj["FRelationOrgID"]);
            IsDefault = Convert.ToBoolean(obj["FIsDefault"] ?? false);
            IsDefaultSOrg = Convert.ToBoolean(obj["FIsDefaultSOrg"] ?? false);
        }
        public long OrgId { get; set; }
        public long RelationOrgId { get; set; }
        public bool IsDefault { get; set; }
        public bool IsDefaultSOrg { get; set; }
    }
}

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        /// <summary>
        /// Both methods do nothing in this stub, so nothing is logged, unlike the platform's
        /// Logger, which writes the message to its log.
        /// </summary>
        public static void Info(string category, string message) { }
        public static void Error(string category, string message, Exception ex) { }
    }
}

namespace Kingdee.BOS.Business.Bill.PlugIn
{
    /// <summary>The platform's bill template plug-in: the plain bill plug-in the platform's own bill
    /// behaviours derive from.</summary>
    public class TemplateBillEdit : Kingdee.BOS.Core.Bill.PlugIn.AbstractBillPlugIn
    {
    }
}
