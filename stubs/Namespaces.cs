// Stand-in: namespaces of the K3 Cloud platform that the plug-ins import, holding only what they use.
namespace Kingdee.BOS.Core.ShareCenter { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Enums { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Permission { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Util { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Validation { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Bd { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Workflow.ServiceHelper { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.SqlBuilder.WhereExpression.Function { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.SqlBuilder.Constants { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Orm.Metadata.DataEntity { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Log { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.BusinessEntity.Organizations { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.BusinessEntity.EntityElement { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Business.Bill.PlugIn { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.KDThread { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Contracts { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.ComponentModel { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Collections.Generic { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.VerificationHelper { internal static class NamespaceMarker { } }
namespace Kingdee.K3.FIN.Core { internal static class NamespaceMarker { } }
namespace Kingdee.K3.FIN.Core.Object.WB { internal static class NamespaceMarker { } }
namespace Kingdee.K3.FIN.Core.Common { internal static class NamespaceMarker { } }
namespace Kingdee.K3.FIN.ServiceHelper { internal static class NamespaceMarker { } }
namespace Kingdee.K3.FIN.Business.PlugIn { internal static class NamespaceMarker { } }
namespace Kingdee.K3.FIN.Business.PlugIn.AbstractARAPPlugIn { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.ShareCenter.PlugIn.Args { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.CommonFilter
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A column of a report filter's column settings.</summary>
    public class ColumnField
    {
        public string Key { get; set; }
        public int ColWidth { get; set; }
        public int DefaultColWidth { get; set; }
    }

    public class ColumnObject
    {
        public List<ColumnField> Fields { get; } = new List<ColumnField>();
        public ColumnField GetField(string key) => Fields.FirstOrDefault(f => string.Equals(f.Key, key, System.StringComparison.OrdinalIgnoreCase));
    }

    public class SummaryObject
    {
        public List<string> SummaryFieldList { get; } = new List<string>();
        public List<string> SummaryRows { get; } = new List<string>();
    }

    /// <summary>The model of a report's common filter: its column and summary settings.</summary>
    public interface ICommonFilterModelService
    {
        ColumnObject ColumnObject { get; }
        SummaryObject SummaryObject { get; }
    }
}
