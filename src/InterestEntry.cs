using System;
using Kingdee.BOS.Util;

namespace Kingdee.K3.FIN.SC.Business.PlugIn
{
    /// <summary>
    /// One rate period from StartDate to EndDate at YearRate, with Factor days per year.
    /// </summary>
    public class InterestEntry
    {
        /// <summary>
        /// 起始时间
        /// </summary>
        public DateTime StartDate { get; set; }
        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndDate { get; set; }
        /// <summary>
        /// 计算年天数
        /// </summary>
        public decimal Factor { get; set; }
        /// <summary>
        /// 年利率
        /// </summary>
        public decimal YearRate { get; set; }
    }
}
