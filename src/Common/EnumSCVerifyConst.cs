namespace Kingdee.K3.FIN.SC.Common.Core.Models
{
    /// <summary>
    /// 资金结算中心许可特性标识
    /// </summary>
    public static class EnumSCVerifyConst
    {
        /// <summary>
        /// This matches the literal "SC" that the plug-ins pass to FeatureVerifier.CheckFeature.
        /// </summary>
        public const string SC = "SC";
    }

    /// <summary>
    /// 资金结算中心用到的系统参数标识
    /// </summary>
    public static class EnumSCParameters
    {
        /// <summary>
        /// 出纳启用日期
        /// </summary>
        public const string CNStartDate = "CNStartDate";
    }
}
