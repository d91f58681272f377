using System.Collections.Generic;
using Kingdee.BOS;

namespace Kingdee.K3.FIN.SC.ServiceHelper
{
    /// <summary>
    /// 自动上划服务
    /// </summary>
    public static class AutoFundsUpServiceHelper
    {
        public static void RunByHand(Context ctx, List<long> autoFundsUpIds, bool isByHand)
        {
        }
    }
}
