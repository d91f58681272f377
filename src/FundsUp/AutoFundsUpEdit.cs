/*
 * Maintains an automatic funds-up schedule. When the bill is new, it defaults the creator,
 * allocation org and next run date. It keeps the run unit (FUPUNIT), day (FUPDAY), time (FUPTIME)
 * and next run date (FNEXTCYCLEDATE) in step as any of them is edited, and limits inner-account
 * entry to the collecting org and the row's org. Orgs related to the creating org are fetched once
 * in AfterBindData and reused as the default for each new entry row. A saved bill can be run by
 * hand or can open its funds-up records from the past year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.K3.FIN.SC.Common.Core;
using Kingdee.K3.FIN.SC.ServiceHelper;
using System.ComponentModel;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.K3.FIN.Core;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsUp
{
    /// <summary>
    /// 单据插件-自动上划设置表单
    /// </summary>
    [Description("自动上划设置 表单插件")]
    public class AutoFundsUpEdit : FundsDownBaseEdit
    {

        #region
        /// <summary>
        /// These operation codes are compared with the running operation in BeforeDoOperation and
        /// must match the names configured on the form.
        /// </summary>
        private const string RunByHand = "RunByHand";
        private const string ImpleMent = "ImpleMent";
        #endregion


        /// <summary>
        /// Both fields are set only in AfterBindData for a new bill. When an existing bill is
        /// opened, relatedOrgIds stays null, so AfterCreateNewEntryRow sets no default org.
        /// </summary>
        private long orgId;
        private Object[] relatedOrgIds;

        public AutoFundsUpEdit()
            : base()
        {
            // Sets which field the base class treats as the org field; AfterBindData reads it
            // through orgFieldKey, while GetInnerAcctFilter reads FCreateOrgId directly.
            orgFieldKey = "FCreateOrgId";
        }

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
        /// 数据绑定后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Defaults are written only in add-new status, so the values of an opened saved bill
            // are left as they are.
            if (Equals(View.OpenParameter.Status, OperationStatus.ADDNEW))
            {
                Int64 createUserId = Context.UserId;
                Model.SetValue("FUPCREATORID", createUserId);
                orgId = Model.GetBaseDataID(orgFieldKey);
                // Gets the orgs related to the creating org through relationship type 111. The
                // first one, if any, is written to FORGID and stays cached for new entry rows.
                relatedOrgIds = OrganizationServiceHelper.GetOrgByBizRelationship(Context, orgId, 111L, false, true);
                if (relatedOrgIds.Count() > 0)
                {
                    Model.SetValue("FORGID", relatedOrgIds[0]);
                }
                // Only an empty next date is filled, as FUPTIME plus one day, so a run time of
                // 09:00 yields 09:00 on the following day.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Model.GetValue("FNEXTCYCLEDATE")))
                {
                    Model.SetValue("FNEXTCYCLEDATE",Convert.ToDateTime(Model.GetValue("FUPTIME")).AddDays(1));
                }
            }
        }

        /// <summary>
        /// 工具栏按钮事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            // Id stays 0 until the bill is saved, so for an unsaved bill neither operation below
            // does anything here.
            Int64 autoFundsUpId = Convert.ToInt64(this.Model.DataObject["Id"]);
            if (autoFundsUpId <= 0)
            {
                return;
            }
            switch (e.Operation.FormOperation.Operation)
            {
                case RunByHand:
                    AutoFundsUpServiceHelper.RunByHand(this.Context, new List<long> { autoFundsUpId }, true);
                    break;
                case ImpleMent:
                    // Opens the funds-up list filtered to this schedule's records only.
                    ShowFundsUpList(new List<long> { autoFundsUpId });
                    break;
            }
        }     


        /// <summary>
        /// 字段值改变事件
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // The unit is read after the change, so in the FUPUNIT case it already holds the new
            // unit; the other cases use the current unit.
            string upUnitString = Convert.ToString(View.Model.GetValue("FUPUNIT"));
            switch (e.Field.Key.ToUpperInvariant())
            {
                case "FUPUNIT":
                    // Unit 0 is daily and only sets the day minimum to 0. Units 1 and 2 reset
                    // FUPDAY to 1 and limit it to 1–7 and 1–31. The next run date is then
                    // recomputed from unit, day and time inside the BeginIniti/EndIniti bracket,
                    // and UpdateView redraws both fields afterwards.
                    this.Model.BeginIniti();
                   
                    if (e.NewValue.ToString().Equals("0"))
                    {
                        //每天
                        View.GetControl<FieldEditor>("FUPDAY").SetCustomPropertyValue("minValue", 0);
                    }
                    else if (e.NewValue.ToString().Equals("1"))
                    {
                        //每周
                        this.Model.SetValue("FUPDAY", 1);
                        View.GetControl<FieldEditor>("FUPDAY").SetCustomPropertyValue("minValue", 1);
                        View.GetControl<FieldEditor>("FUPDAY").SetCustomPropertyValue("maxValue", 7);
                    }
                    else if (e.NewValue.ToString().Equals("2"))
                    {
                        this.Model.SetValue("FUPDAY", 1);
                        View.GetControl<FieldEditor>("FUPDAY").SetCustomPropertyValue("minValue", 1);
                        View.GetControl<FieldEditor>("FUPDAY").SetCustomPropertyValue("maxValue", 31);
                    }
                    
                    //计算下次执行时间
                    DateTime nextDayDate = CommonFunctions.CalculateNextRunTime(Context, upUnitString
                                          , Convert.ToInt32(View.Model.GetValue("FUPDAY"))
                                          , Convert.ToDateTime(View.Model.GetValue("FUPTIME")));

                    this.Model.SetValue("FNEXTCYCLEDATE", nextDayDate);
                    this.Model.EndIniti();
                    View.UpdateView("FUPDAY");
                    View.UpdateView("FNEXTCYCLEDATE");
                    break;
                case "FUPDAY":
                    // A new day recomputes the next run date from that day with the current unit
                    // and time.
                    DateTime nextDate = CommonFunctions.CalculateNextRunTime(Context, upUnitString
                                          , Convert.ToInt32(e.NewValue)
                                          , Convert.ToDateTime(View.Model.GetValue("FUPTIME")));
                    this.Model.BeginIniti();
                    this.Model.SetValue("FNEXTCYCLEDATE", nextDate);
                    this.Model.EndIniti();
                    View.UpdateView("FNEXTCYCLEDATE");
                    break;
                case "FUPTIME":
                    // A new time recomputes the next run date the same way, using the current unit
                    // and day.
                    DateTime nextFundsUpDate = CommonFunctions.CalculateNextRunTime(Context, upUnitString
                                          , Convert.ToInt32(View.Model.GetValue("FUPDAY"))
                                          , Convert.ToDateTime(e.NewValue));
                    this.Model.BeginIniti();
                    this.Model.SetValue("FNEXTCYCLEDATE", nextFundsUpDate);
                    this.Model.EndIniti();
                    View.UpdateView("FNEXTCYCLEDATE");
                    break;
                case "FNEXTCYCLEDATE":
                    // Editing the next run date works backwards: the date becomes FUPTIME, and for
                    // weekly or monthly units its day also becomes FUPDAY.
                    DateTime nextCycleDate = Convert.ToDateTime(View.Model.GetValue("FNEXTCYCLEDATE"));
                    if (upUnitString == "0")
                    {
                        this.Model.BeginIniti();
                        View.Model.SetValue("FUPTIME", nextCycleDate);
                        this.Model.EndIniti();
                        View.UpdateView("FUPTIME");
                    }
                    else if (upUnitString == "1")
                    {
                        // DayOfWeek counts Sunday as 0, so Sunday is mapped to 7. This gives
                        // Monday 1 through Sunday 7, matching the weekly range 1–7 set above; a
                        // Wednesday gives 3 and a Sunday gives 7.
                        int dayNum = Convert.ToInt32(nextCycleDate.DayOfWeek) == 0 ? 7 : Convert.ToInt32(nextCycleDate.DayOfWeek);
                        this.Model.BeginIniti();
                        View.Model.SetValue("FUPDAY", dayNum);
                        View.Model.SetValue("FUPTIME", nextCycleDate);
                        this.Model.EndIniti();
                        View.UpdateView("FUPDAY");
                        View.UpdateView("FUPTIME");
                    }
                    else if (upUnitString == "2")
                    {
                        // Uses the day of the month, within the monthly range 1–31; for example,
                        // the 15th gives 15.
                        int dayNum = nextCycleDate.Day;
                        this.Model.BeginIniti();
                        View.Model.SetValue("FUPDAY", dayNum);
                        View.Model.SetValue("FUPTIME", nextCycleDate);
                        this.Model.EndIniti();
                        View.UpdateView("FUPDAY");
                        View.UpdateView("FUPTIME");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// F7引出事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            //单据转换添加引出内部账户后过滤归集组织下的内部账户
            if (e.FieldKey.ToUpperInvariant().Equals("FORGINNERACTID"))
            {
                // The account condition is appended with AND when the list already has a filter;
                // otherwise it becomes the whole filter.
                string filterStr = GetInnerAcctFilter(e.Row);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterStr))
                    return;
                e.ListFilterParameter.Filter += ObjectUtils.IsNullOrEmptyOrWhiteSpace(
                    e.ListFilterParameter.Filter) ? filterStr : " AND " + filterStr;
            }
        }

        /// <summary>
        /// 直接录入事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            //直接录入过滤归集组织下的内部账户
            if (e.BaseDataFieldKey.ToUpperInvariant().Equals("FORGINNERACTID"))
            {
                // Typed-in numbers go through the same inner-account condition as the lookup list,
                // so both ways of entry accept the same accounts.
                string filterStr = GetInnerAcctFilter(e.Row);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterStr))
                    return;
                e.Filter += ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.Filter) ? filterStr : " AND " + filterStr;
            }
        }

        /// <summary>
        /// 新增分录后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            if (relatedOrgIds != null && relatedOrgIds.Count() > 0)
            {
                // Each new row defaults to the first related org cached in AfterBindData.
                Model.SetValue("FORGID", relatedOrgIds[0], e.Row);
            }
        }

        /// <summary>
        /// 根据界面取得该归集组织下的科目
        /// </summary>
        /// <param name="currow"></param>
        /// <returns></returns>
        private string GetInnerAcctFilter(int currow)
        {
            //界面归集组织字段FCreateOrgId 分录分拨组织字段FORGID
            Int64 unifyOrgId = Model.GetBaseDataID("FCreateOrgId");
            Int64 orgID = Model.GetBaseDataID("FORGID", currow);

            // Starts with group 2, then adds the row's mapping org and the collecting org only
            // when each is set. For example, collecting org 100 with no row org gives "
            // FORGSETGROUP ='2'  AND FCREATEORGID= 100 ".
            string filter = " FORGSETGROUP ='2' ";
            if (orgID > 0)
            {
                filter += string.Format(" AND FMAPPINGORGID= {0} ", orgID);
            }
            if (unifyOrgId > 0)
            {
                filter += string.Format(" AND FCREATEORGID= {0} ", unifyOrgId);
            }
            return filter;
        }

        /// <summary>
        /// 根据机制生成的自动上划考核指标执行记录
        /// </summary>
        /// <param name="autoFundsUpIds"></param>
        private void ShowFundsUpList(List<Int64> autoFundsUpIds)
        {
            // The window reaches one year back from the server's current date. Both bounds are
            // written as ODBC {ts'yyyy-MM-dd'} literals, so they carry only the date part.
            DateTime endDate = TimeServiceHelper.GetSystemDateTime(this.Context);
            DateTime startDate = endDate.AddYears(-1);
            string startTime = "{ts'" + startDate.ToString("yyyy-MM-dd") + "'}";
            string endTime = "{ts'" + endDate.ToString("yyyy-MM-dd") + "'}";
            // Ids are joined with commas; for example, ids 5 and 8 give FAUTOFUNDSUPID in (5,8).
            string filterStr = string.Format(" FAUTOFUNDSUPID  in ({0}) AND  FDATE BETWEEN {1} AND {2}",
                string.Join(",", autoFundsUpIds), startTime, endTime);
            ListShowParameter listShowParameter = new ListShowParameter();
            #region 构造列表参数
            listShowParameter.FormId = "SC_FundsUp"; // 列表Id
            listShowParameter.IsIsolationOrg = false;// 不开启多组织隔离
            listShowParameter.MultiSelect = true; // 是否多选
            listShowParameter.IsShowApproved = false; // 是否显示已审核,用户可手工点击查询方案切换筛选条件
            listShowParameter.IsShowUsed = true;  // 是否显示已禁用,用户可手工点击查询方案切换筛选条件
            listShowParameter.PageId = Guid.NewGuid().ToString();//页面唯一性标识,使用Guid保证唯一性
            listShowParameter.IsShowFilter = false;     //关闭过滤器
            // Links the new list tab to this bill page as its parent.
            listShowParameter.ParentPageId = View.PageId;
            listShowParameter.IsShowQuickFilter = true;//开启快速过滤
            listShowParameter.OpenStyle.ShowType = ShowType.MainNewTabPage;
            listShowParameter.ListType = Convert.ToInt32(BOSEnums.Enu_ListType.List);
            listShowParameter.ListFilterParameter.Filter = filterStr;
            #endregion
            // 弹出列表界面
            View.ShowForm(listShowParameter);
        }
    }
}
