/*
 * Static helpers that take a loaded receipt settlement bill and open a related list from its
 * RECEIVESETTLEBILLENTRY rows: the receivable bills its entries reference, or its blend records.
 * Each one validates the arguments, reads the funds organization, collects IDs from the entries
 * and warns when none qualify. Otherwise it passes the organization, a permission-denied message,
 * the target form and the IDs to BaseFunction.OpenBillList. SCReceiveSettleBillListEdit.SplitQuery
 * calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Resource;
using Kingdee.K3.FIN.Business.PlugIn;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.ReceiveSettle
{
    public class SCReceiveSettleCommonFun
    {
        /// <summary>
        /// 打开票据列表界面
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="bill">单据体数节点</param>
        /// <param name="view">视图界面</param>
        public static void OpenUseBillList(Context ctx, DynamicObject bill, IDynamicFormView view)
        {
            // 参数校验
            if (ParamIsNull(ctx, bill, view))
            {
                return;
            }

            // The funds organization is the only organization handed to OpenBillList.
            long fundsOrgId = Convert.ToInt64(bill["FFundsOrgID_ID"]);
            // The first message goes to OpenBillList; the second is shown here when no entry has a
            // bill.
            string noPermitBillTitle = ResManager.LoadKDString("没有查看票据的权限！", "003192000009323", SubSystemType.FIN);
            string notExistBill = ResManager.LoadKDString("当前单据没有使用的票据！", "003192000009324", SubSystemType.FIN);

            DynamicObjectCollection entryCollection = bill["RECEIVESETTLEBILLENTRY"] == null ? null : bill["RECEIVESETTLEBILLENTRY"] as DynamicObjectCollection;
            // A bill with no entry rows returns without the no-bill warning.
            if (entryCollection == null || entryCollection.Count < 1)
            {
                return;
            }

            // Convert.ToInt64 turns a missing reference into 0, so only positive bill IDs count;
            // e.g. 0, 15, 0, 22 give [15, 22], joined as "15,22".
            List<long> billIds = (from w in entryCollection where Convert.ToInt64(w["FBILLID_ID"]) > 0 select Convert.ToInt64(w["FBILLID_ID"])).ToList();
            if (billIds == null || billIds.Count < 1)
            {
                view.ShowWarnningMessage(notExistBill, "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Uses the same key and comma-separated format that the settlement lists'
            // PrepareFilterParameter reads.
            dict.Add("BillPrimaryKeys", string.Join(",", billIds));
            BaseFunction.OpenBillList(new List<long> { fundsOrgId }, noPermitBillTitle,
                "CN_BILLRECEIVABLE",
                dict,
                ctx, view, true);
        }
        
        /// <summary>
        /// 打開已勾對記錄界面
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="bill">单据体数节点</param>
        /// <param name="view">视图界面</param>
        public static void OpenBlendRecord(Context ctx, DynamicObject bill, IDynamicFormView view)
        {
            // 参数校验
            if (ParamIsNull(ctx, bill, view))
            {
                return;
            }

            long fundsOrgId = Convert.ToInt64(bill["FFundsOrgID_ID"]);
            string noBlendRecord = ResManager.LoadKDString("没有查看勾兑记录的权限！", "003192000009326", SubSystemType.FIN);
            string isNotBlendRecord = ResManager.LoadKDString("当前选中单据没有勾对！", "003192000009328", SubSystemType.FIN);

            DynamicObjectCollection entryCollection = bill["RECEIVESETTLEBILLENTRY"] == null ? null : bill["RECEIVESETTLEBILLENTRY"] as DynamicObjectCollection;
            if (entryCollection == null || entryCollection.Count < 1)
            {
                return;
            }

            // Convert.ToBoolean gives false for a missing FBLEND, so only entries marked as
            // blended contribute their entry Id.
            List<long> blendEntryIds = (from w in entryCollection where Convert.ToBoolean(w["FBLEND"]) select Convert.ToInt64(w["Id"])).ToList();
            if (blendEntryIds == null || blendEntryIds.Count < 1)
            {
                view.ShowWarnningMessage(isNotBlendRecord, "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }

            Dictionary<string, string> dict = new Dictionary<string, string>();
            // The source form ID comes from the view, telling the blend list which bill form the
            // entry IDs belong to.
            dict.Add("SRCBILLFORMID", view.BillBusinessInfo.GetForm().Id);
            dict.Add("SRCENTRYID", string.Join(",", blendEntryIds));
            BaseFunction.OpenBillList(new List<long> { fundsOrgId }, noBlendRecord,
                "CN_BLENDDATA",
                dict,
                ctx, view, true);
        }

        /// <summary>
        /// Returns true at the first null argument; with no arguments it returns false.
        /// </summary>
        private static bool ParamIsNull(params object[] param)
        {
            bool existNull = false;
            // 所有给参数里面如果存在null，就为true，即有参数为空
            foreach (var para in param)
            {
                if (para == null)
                {
                    existNull = true;
                    break;
                }
            }

            return existNull;
        }

    }
}
