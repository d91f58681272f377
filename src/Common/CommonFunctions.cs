/*
 * Finds the next time a scheduled job should run: it walks forward one day at a time from the
 * server's current date and returns that day's run moment once it lies after now and IsRunDay
 * accepts the day. A weekly upDay outside 1 to 7, or a monthly upDay below 1, never matches, so
 * the loop never returns.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Common.Core
{
    /// <summary>
    /// 资金结算中心公共方法
    /// </summary>
    public static class CommonFunctions
    {
        /// <summary>
        /// 计算下次执行时间：服务器当前时间之后，第一个落在执行日（0 每天；1 每周，周一为1；2 每月，当月天数不足取月末）的执行时刻
        /// </summary>
        public static DateTime CalculateNextRunTime(Context ctx, string upUnit, int upDay, DateTime upTime)
        {
            DateTime now = TimeServiceHelper.GetSystemDateTime(ctx);
            for (DateTime day = now.Date; ; day = day.AddDays(1))
            {
                DateTime runTime = day.Add(upTime.TimeOfDay);
                if (runTime > now && IsRunDay(upUnit, upDay, day))
                {
                    return runTime;
                }
            }
        }

        private static bool IsRunDay(string upUnit, int upDay, DateTime day)
        {
            switch (upUnit)
            {
                case "1":
                    // Maps DayOfWeek to Monday=1 through Sunday=7: Sunday (0) gives (0+6)%7+1 = 7,
                    // and Monday (1) gives 1.
                    return ((int)day.DayOfWeek + 6) % 7 + 1 == upDay;
                case "2":
                    // Caps the day at the month's length; for example, upDay 31 in April matches
                    // the 30th.
                    return day.Day == Math.Min(upDay, DateTime.DaysInMonth(day.Year, day.Month));
                default:
                    return true;
            }
        }
    }
}
