/*
 * Shows a dialog that takes a date range and accrues interest on one or more credit bills, running
 * the calculation on a background task while a progress bar polls a shared percentage. PreOpenForm
 * reads the last accrual end date and a comma-separated list of credit ids from the open
 * parameters, and AfterBindData uses that date to prefill the range or, when it is absent, locks
 * the start date. Pressing OK checks the range, copies it into the shared parameter object, starts
 * CalInterest on a task and shows the progress bar. CalInterest reports progress through
 * ParamProgressAction into currentProgress, which OnQueryProgressValue reads back. AcctCallBack
 * acts only when the task faulted: it shows the error and enables OK again.
 */
using System;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.BOS.Resource;
using Kingdee.BOS;
using Kingdee.K3.FIN.SC.Common.Core;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Credit
{
    [Description("预提利息表单插件")]
    public class AccruedInterestEdit : AbstractDynamicFormPlugIn
    {
        // 进度条控件标识
        private const String FProgressBar = "FProgressBar";
        /// <summary>
        /// ButtonClick upper-cases the clicked key before comparing, so these constants must stay
        /// upper-case or the switch never matches them.
        /// </summary>
        private const String FOK = "FOK";
        private const String FCANCEL = "FCANCEL";
        // 起始日期字段标识
        private const string startDateKey = "FStartDate";
        // 截至日期字段标识
        private const string endDateKey = "FEndDate";
        // 上次预提截至日期
        private string lastEndDate = string.Empty;
        // 利息单id集合
        private string creditFID = string.Empty;
        // 计算进度
        private int currentProgress = 0;
        // 计算预提利息参数
        private BorrowInterestParameter parameter = new BorrowInterestParameter();
        /// <summary>
        /// 表单创建前
        /// </summary>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // 获取上次预提截至日期
            if (e.OpenParameter != null)
            {
                this.lastEndDate = e.OpenParameter.GetCustomParameter("FLastEndDate", string.Empty);
                // Holds comma-separated ids; CalInterest splits it and drops empty entries, and
                // ClickOK does nothing while it is empty.
                this.creditFID = e.OpenParameter.GetCustomParameter("CreditFID", string.Empty);
            }
        }

        /// <summary>
        /// 绑定数据后事件（当前表单插件要求的数据装载显示后，触发此事件如果插件改变显示数据形式，也可以在此设置并刷新）
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // 有上次预提截至日期时，起始日期=上次预提截至日期次日，截至日期=系统日期（不晚于起始日期时取起始日期次日）
            if (!string.IsNullOrEmpty(this.lastEndDate))
            {
                // DateTime.Parse throws if the passed text is not a date. If the last accrual
                // ended on day D, the start becomes D+1.
                var startDate = DateTime.Parse(this.lastEndDate).AddDays(1);
                this.View.Model.SetValue(startDateKey, startDate);
                DateTime systemDateTime = TimeServiceHelper.GetSystemDateTime(this.Context);
                // The end date is always after the start: with start D+1, a system date of D+5
                // gives D+5, but a system date of D+1 or earlier gives D+2.
                this.View.Model.SetValue(endDateKey, systemDateTime.Date > startDate ? systemDateTime.Date : startDate.AddDays(1));
                this.View.UpdateView(startDateKey);
                this.View.UpdateView(endDateKey);
            }
            else
            {// 第一次预提，起始日期设置为不可编辑
                // On the first accrual only the end date can be edited, so the start keeps the
                // model's default value.
                this.View.GetFieldEditor(startDateKey, 0).Enabled = false;
                this.View.UpdateView(startDateKey);
            }
            // The bar stays hidden until SetProgressBar shows it after OK is pressed.
            ProgressBar control = this.View.GetControl<ProgressBar>(FProgressBar);
            control.Visible = false;
        }

        /// <summary>
        /// 工具栏按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            switch (e.Key.ToUpper())
            {
                case FOK:
                    this.ClickOK();
                    break;
                case FCANCEL:
                    this.ClickCancel();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 查询进度
        /// </summary>
        public override void OnQueryProgressValue(QueryProgressValueEventArgs e)
        {
            // Runs on the UI side and reads currentProgress, which the background task writes
            // through ParamProgressAction.
            e.Caption = string.Format(ResManager.LoadKDString("利息计算中，可能需要较长时间，请稍候...({0}%)", "003851000013564", SubSystemType.FIN, new object[0]), currentProgress);
            e.Value = currentProgress;
        }

        /// <summary>
        /// Wraps CalInterest so the same delegate instance can be run by the task and passed to it
        /// as state.
        /// </summary>
        private delegate void BeginAcctHandel();
        /// <summary>
        /// 确认预提借款利息
        /// </summary>
        private void ClickOK()
        {
            DateTime minDate = this.View.Model.GetValue<DateTime>(startDateKey);
            DateTime maxDate = this.View.Model.GetValue<DateTime>(endDateKey);
            // Reset so a second run does not start at the previous run's percentage.
            currentProgress = 0;
            // Only a start later than the end is rejected, so equal start and end dates pass.
            if (minDate.CompareTo(maxDate) > 0)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("结束日期必须大于起始日期", "0031140000018668", SubSystemType.FIN, new object[0]));
                return;
            }
            // This returns before OK is disabled, so the button stays usable when there are no
            // credit ids.
            if (string.IsNullOrEmpty(this.creditFID))
            {
                return;
            }
            // Disabled so a second run cannot start while one is in progress. Only the error path
            // in AcctCallBack enables it again; on success CalInterest closes the dialog.
            this.View.GetControl<Button>(FOK).Enabled = false;
            // The shared parameter object is read by CalInterest on the background thread, so it
            // must be filled before the task starts.
            this.parameter.StartDate = minDate;
            this.parameter.EndDate = maxDate;
            BeginAcctHandel beginAccountHandle = new BeginAcctHandel(this.CalInterest);
            AsyncCallback callBack = new AsyncCallback(this.AcctCallBack);
            // The continuation passes the task, as an IAsyncResult, only when it faulted, and null
            // otherwise.
            System.Threading.Tasks.Task.Factory.StartNew(state => beginAccountHandle(), beginAccountHandle).ContinueWith(t => callBack(t.IsFaulted ? t : null));
            SetProgressBar();
        }

        /// <summary>
        /// 进度条数据绑定
        /// </summary>
        private void SetProgressBar()
        {
            ProgressBar control = this.View.GetControl<ProgressBar>(FProgressBar);
            control.Visible = true;
            control.Enabled = true;
            control.Start(2);
            this.View.GetControl(FProgressBar).InvokeControlMethod("SetCurrentValue", 0);
            this.View.UpdateView(FProgressBar);
        }

        /// <summary>
        /// 隐藏进度条
        /// </summary>
        private void HideProgressBar()
        {
            ProgressBar control = this.View.GetControl<ProgressBar>(FProgressBar);
            control.Visible = false;
            control.Enabled = false;
            control.SetValue(0);
            this.View.UpdateView(FProgressBar);
        }

        /// <summary>
        /// 进度条回调
        /// </summary>
        private void ParamProgressAction(int total, int progress)
        {
            // Integer division truncates: total 8 and progress 3 give 300 / 8 = 37. A total of
            // zero raises a division error on the worker thread.
            currentProgress = (progress * 100) / total;
        }

        private void AcctCallBack(IAsyncResult result)
        {
            // Non-null only for a faulted task, so a successful run does nothing here.
            if (result != null)
            {
                try
                {
                    BeginAcctHandel act = (BeginAcctHandel)result.AsyncState;
                    ((System.Threading.Tasks.Task)result).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    this.View.ShowErrMessage(ex.ToString());
                    HideProgressBar();
                    this.View.GetControl<Button>(FOK).Enabled = true;
                }
            }
        }

        /// <summary>
        /// 计算利息
        /// </summary>
        private void CalInterest()
        {
            // Sets the language from the user's locale on this worker thread before any resource
            // text is loaded.
            CultureInfoUtils.SetCurrentLanguage(this.Context, this.Context.UserLocale.LCID);
            if (this.parameter == null)
            {
                return;
            }
            this.parameter.ProgressAction = ParamProgressAction;
            // 信贷id集合
            var creditFids = this.creditFID.Split(new string[]{ "," }, StringSplitOptions.RemoveEmptyEntries);
            var creditObjs = BusinessDataServiceHelper.Load(this.Context, creditFids, MetaDataServiceHelper.GetFormMetaData(this.Context, "SC_Credit").BusinessInfo.GetDynamicObjectType());
            // When none of the ids loads a bill, the dialog closes without any message.
            if (creditObjs == null || creditObjs.Length < 1)
            {
                this.View.Close();
                return;
            }
            var isByPlan = this.View.Model.GetValue<bool>("FIsByPlan", 0, true);
            var result = SCCommonFunction.AccruedInterest(this.Context, this.parameter, creditObjs, isByPlan);
            // The parent list is refreshed and given the result text only when there is some; the
            // dialog closes in both cases.
            if (!string.IsNullOrEmpty(result))
            {
                this.View.ParentFormView.Refresh();
                this.View.ParentFormView.ShowMessage(result);
                this.View.SendDynamicFormAction(this.View.ParentFormView);
            }
            this.View.Close();
        }

        /// <summary>
        /// 消息提示框关闭回调函数
        /// </summary>
        /// <param name="MsRs"></param>
        private void MessageBoxResult(MessageBoxResult MsRs)
        {
            // 点击[是]按钮时关闭界面
            if (MsRs == Kingdee.BOS.Core.DynamicForm.MessageBoxResult.Yes)
            {
                this.View.Close();
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        private void ClickCancel()
        {
            // Closes without changing anything, even while a calculation task is still running.
            this.View.Close();
        }
    }
}
