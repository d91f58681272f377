/*
 * Checks that a credit bill has accrued interest entries and then opens the borrow interest list,
 * filtered by the bill's number, under its funds organization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Credit
{
    /// <summary>
    /// 贷款核心功能
    /// </summary>
    public class CreditCommonFun
    {
        /// <summary>
        /// 查看预提单
        /// </summary>
        /// <param name="creditBill"></param>
        /// <param name="view"></param>
        /// <param name="ctx"></param>
        public static void QueryInterestBill(DynamicObject creditBill, IDynamicFormView view, Context ctx)
        {
            // Any null input leaves silently, without a message.
            if (creditBill == null || view == null || ctx == null)
            {
                return;
            }
            DynamicObjectCollection interestColl = creditBill["CreditInterestEntry"] as DynamicObjectCollection;
            if (interestColl == null || interestColl.Count < 1)
            {
                // 当前单据没有进行过预提利息！
                view.ShowWarnningMessage(ResManager.LoadKDString("当前单据没有进行过预提利息！", "0031140000023833", SubSystemType.FIN, new object[0]));
                return;
            }
            // This funds organization is the only one passed to the list opener, together with the
            // text shown when permission is missing.
            long fundsOrgId = Convert.ToInt64(creditBill["FFundsOrgID_Id"]);
            string permissionName = ResManager.LoadKDString("没有查看借款利息单的权限", "0031140000023834", SubSystemType.FIN, new object[0]);
            var billNos = interestColl.Select(s => "'" + Convert.ToString(s["FINTERESTNO"]) + "'").ToArray();
            if (billNos == null || billNos.Length < 1)
            {
                view.ShowWarnningMessage(ResManager.LoadKDString("当前单据没有进行过预提利息！", "0031140000023833", SubSystemType.FIN, new object[0]));
                return;
            }
            Dictionary<string, string> customParams = new Dictionary<string, string>();
            // The bill number is wrapped in single quotes: bill number X is passed as 'X'.
            customParams.Add("CreditBillNo", string.Format("'{0}'", creditBill["BillNo"]));
            BaseFunction.OpenBillList(new List<long>
            {
                fundsOrgId
            }, permissionName, "SC_BorrowInterest", customParams, ctx, view, false);
        }
    }
}
