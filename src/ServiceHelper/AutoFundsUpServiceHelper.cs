/*
 * Runs auto funds-up settings by hand: it loads each setting by id, then opens a new funds-up bill
 * view under the setting's creating organisation and fills its head and one entry row per setting
 * entry. It then deletes rows whose amount reads back as zero, totals the rest and saves the bill.
 * The amounts are never written here; they are read from the bill after the organisation and
 * account fields are set, and a setting whose rows all come out zero produces no bill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.K3.FIN.SC.ServiceHelper
{
    /// <summary>
    /// 自动上划服务
    /// </summary>
    public static class AutoFundsUpServiceHelper
    {
        private const string AutoFundsUpFormId = "SC_AutoFundsUp";
        private const string FundsUpFormId = "SC_FundsUp";
        private const string FundsUpEntryKey = "FFUNDSUPENTRY";

        /// <summary>
        /// 手工执行自动上划设置：按设置生成并保存资金上划单（金额按账户上划方式取余额计算，金额为0的分录不生成），设置本身不变
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="autoFundsUpIds">自动上划设置内码</param>
        /// <param name="isByHand">手工执行：不论下次执行时间是否已到都执行</param>
        public static void RunByHand(Context ctx, List<long> autoFundsUpIds, bool isByHand)
        {
            BusinessInfo info = MetaDataServiceHelper.GetFormMetaData(ctx, AutoFundsUpFormId).BusinessInfo;
            DynamicObject[] settings = BusinessDataServiceHelper.Load(ctx, autoFundsUpIds.Cast<object>().ToArray(), info.GetDynamicObjectType());
            DateTime now = TimeServiceHelper.GetSystemDateTime(ctx);
            foreach (DynamicObject setting in settings)
            {
                // Only the date part of the server time is used as the bill date.
                CreateFundsUpBill(ctx, setting, now.Date);
            }
        }

        /// <summary>
        /// 通过资金上划单表单生成一张上划单：分录的金额由资金上划单获取余额插件按账户的上划方式计算
        /// </summary>
        private static void CreateFundsUpBill(Context ctx, DynamicObject setting, DateTime date)
        {
            //以归集组织的身份新增上划单，取该组织的缺省值
            Context orgCtx = ObjectUtils.CreateCopy(ctx) as Context;
            // Works on a copy so the caller's context keeps its own current organisation while the
            // bill takes its defaults from the setting's organisation.
            orgCtx.CurrentOrganizationInfo = new OrganizationInfo { ID = Convert.ToInt64(setting["FCreateOrgId_Id"]) };
            DynamicFormView view = DynamicFormView.Create(orgCtx, new DynamicFormOpenParameter(FundsUpFormId)).Load();
            IDataModel model = view.Model;
            model.SetValue("FFundsOrgID", setting["FCreateOrgId_Id"]);
            model.SetValue("FDate", date);
            model.SetValue("FAUTOFUNDSUPID", setting["Id"]);
            // The currency is set only when the setting names one (id above 0); otherwise the
            // bill's own default currency stays.
            if (Convert.ToInt64(setting["FCURRENCYID_Id"]) > 0)
            {
                model.SetValue("FCURRENCYID", setting["FCURRENCYID_Id"]);
            }

            int row = 0;
            foreach (DynamicObject entry in (DynamicObjectCollection)setting["FEntity"])
            {
                // Reuses rows the new bill already has before creating more; for example, a bill
                // that opens with 1 row and a setting with 3 entries fills row 0, then creates
                // rows 1 and 2.
                if (row >= model.GetEntryRowCount(FundsUpEntryKey))
                {
                    model.CreateNewEntryRow(FundsUpEntryKey);
                }
                model.SetValue("FOrgId", entry["FORGID_Id"], row);
                // The inner account is set only when the entry has one (id above 0).
                if (Convert.ToInt64(entry["FORGINNERACTID_Id"]) > 0)
                {
                    model.SetValue("FOrgInnerActID", entry["FORGINNERACTID_Id"], row);
                }
                model.SetValue("FOrgAccountID", entry["FORGACCOUNTID_Id"], row);
                row++;
            }

            //金额为0的分录不上划
            decimal total = 0m;
            // Walks backwards so that deleting row i leaves the indexes of the rows still to visit
            // unchanged; zero amounts add nothing to the total.
            for (int i = model.GetEntryRowCount(FundsUpEntryKey) - 1; i >= 0; i--)
            {
                decimal amount = Convert.ToDecimal(model.GetValue("FAmount", i));
                if (amount == 0m)
                {
                    model.DeleteEntryRow(FundsUpEntryKey, i);
                }
                total += amount;
            }
            if (model.GetEntryRowCount(FundsUpEntryKey) == 0)
            {
                return;
            }
            model.SetValue("FTOTALAMOUNT", total);
            // A failed save throws with the text of the last error message; when there is none,
            // the exception message is null.
            if (!view.InvokeOperation("Save"))
            {
                throw new KDException("", view.Messages.LastOrDefault(m => m.Kind == "Error")?.Text);
            }
        }
    }
}
