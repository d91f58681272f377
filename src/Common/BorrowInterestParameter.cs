using System;

namespace Kingdee.K3.FIN.SC.Common.Core
{
    /// <summary>
    /// 预提利息参数
    /// </summary>
    public class BorrowInterestParameter
    {
        /// <summary>
        /// 起始日期
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// 结束日期
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// 进度回调（总数，当前数）
        /// </summary>
        public Action<int, int> ProgressAction { get; set; }
    }
}
