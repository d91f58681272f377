namespace Kingdee.K3.FIN.SC.Common.Core.Parameter
{
    // 资金调拨单引用的参数命名空间
    internal static class NamespaceMarker
    {
    }
}
