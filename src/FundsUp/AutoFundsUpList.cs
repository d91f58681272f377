/*
 * Opens funds-up records for the automatic funds-up schedules selected in the list. When the
 * ImpleMent operation runs, the primary keys of the selected rows are collected. A funds-up list
 * then opens in a new main tab, filtered to those ids and to dates within the past year. The SC
 * feature is checked before the list itself opens.
 */
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Business.PlugIn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Kingdee.BOS.VerificationHelper.Verifiers;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsUp
{
    /// <summary>
    ///单据插件-自动上划设置表
    /// </summary>
    [Description("自动上划设置 列表插件")]
    public class AutoFundsUpList : AbstractListPlugIn
    {

        #region
        /// <summary>
        /// Must match the operation code configured on the list's button.
        /// </summary>
        private const string ImpleMent = "ImpleMent";
        #endregion


        /// <summary>
        /// 界面打开事件
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
           FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        /// <summary>
        /// 应用机制按钮事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            if (e.Operation.FormOperation.Operation.Equals(ImpleMent))
            {
                // Collects the primary keys of the selected rows; with nothing selected the list
                // is empty and no form is opened.
                List<Int64> autoFundsUpIds = this.ListView.SelectedRowsInfo.Select(p => Convert.ToInt64(p.PrimaryKeyValue)).ToList();
                if (autoFundsUpIds.Count <= 0)
                    return;
                ShowFundsUpList(autoFundsUpIds);
            }
        }

        /// <summary>
        /// 根据机制生成的自动上划考核指标执行记录
        /// </summary>
        /// <param name="autoFundsUpIds"></param>
        private void ShowFundsUpList(List<Int64> autoFundsUpIds)
        {
            // The window is one year ending at the server's current date. Both bounds are
            // date-only ODBC {ts'yyyy-MM-dd'} literals.
            DateTime endDate = TimeServiceHelper.GetSystemDateTime(this.Context);
            DateTime startDate = endDate.AddYears(-1);
            string startTime = "{ts'" + startDate.ToString("yyyy-MM-dd") + "'}";
            string endTime = "{ts'" + endDate.ToString("yyyy-MM-dd") + "'}";
            // The ids go into an IN list; for example, selected rows 3, 7 and 9 give
            // FAUTOFUNDSUPID in (3,7,9).
            string filterStr = string.Format(" FAUTOFUNDSUPID  in ({0}) AND  FDATE BETWEEN {1} AND {2}",
                string.Join(",", autoFundsUpIds), startTime, endTime);

            BOS.Core.List.ListShowParameter listShowParameter = new BOS.Core.List.ListShowParameter();
            #region 构造列表参数
            listShowParameter.FormId = "SC_FundsUp"; // 列表Id
            listShowParameter.IsIsolationOrg = false;// 不开启多组织隔离
            listShowParameter.MultiSelect = true; // 是否多选
            listShowParameter.IsShowApproved = false; // 是否显示已审核,用户可手工点击查询方案切换筛选条件
            listShowParameter.IsShowUsed = true;  // 是否显示已禁用,用户可手工点击查询方案切换筛选条件
            listShowParameter.PageId = Guid.NewGuid().ToString();//页面唯一性标识,使用Guid保证唯一性
            listShowParameter.IsShowFilter = false;     //关闭过滤器
            // The records list opens as a child of this list page.
            listShowParameter.ParentPageId = this.View.PageId;
            listShowParameter.IsShowQuickFilter = true;//开启快速过滤
            listShowParameter.OpenStyle.ShowType = ShowType.MainNewTabPage;
            listShowParameter.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.List);
            listShowParameter.ListFilterParameter.Filter = filterStr;

            #endregion
            
            // 弹出列表界面
            this.View.ShowForm(listShowParameter);
        }
    }
}
