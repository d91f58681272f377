/*
 * Backs the interest calculation parameter dialog, which returns a start date and an end date to
 * the window that opened it. PreOpenForm reads an optional bill number and last end date from the
 * open parameters, and the last end date defaults to the day before the system date; AfterBindData
 * then fills the fields from these values. Without a bill number, as when opened from the funds
 * transfer list, the interest object and start date are hidden and only the end date, which
 * defaults to today, matters. On FOK the dates are checked only when a bill number is present, and
 * then both are returned in a dictionary; any other button closes the dialog with no return data.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsTransfer
{
    [Description("利息计算表单插件")]
    public class InterestCalcParamsEdit : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Null unless the opener passes FBillNo; this null check chooses between single-bill mode
        /// and list mode in both later handlers.
        /// </summary>
        private string SrcBillNo;
        /// <summary>
        /// Kept as text and parsed with DateTime.Parse in both AfterBindData and AfterButtonClick.
        /// </summary>
        private string LastEndDate = string.Empty;

        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            if (e.OpenParameter != null)
            {
                SrcBillNo = e.OpenParameter.GetCustomParameter<string>("FBillNo", null);
                Context context = e.OpenParameter.GetCustomParameter<Context>("Context", null);
                // The default is built from the system time of the passed Context and formatted
                // with ToString.
                LastEndDate = e.OpenParameter.GetCustomParameter<string>("FLastEndDate", TimeServiceHelper.GetSystemDateTime(context).Date.AddDays(-1).ToString());
            }
        }
        //计息对象：当前单据，起始日期：上次结息日期+1天，终止日期即当期计息日期： 
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            DateTime curDate = TimeServiceHelper.GetSystemDateTime(this.Context);
            if (SrcBillNo != null)
            {
                DateTime startDate;
                DateTime lastEndDate = DateTime.Parse(LastEndDate);
                startDate = lastEndDate.Date.AddDays(1);
                this.View.Model.SetValue("FINTERESTOBJID", SrcBillNo);
                this.View.UpdateView("FINTERESTOBJID");
                this.View.Model.SetValue("FStartDate", startDate);
                this.View.UpdateView("FStartDate");
                // The end date is today when today is after the start, otherwise the day after the
                // start; a last end day D gives a start of D+1, and if today is not after D+1 the
                // end is D+2.
                this.View.Model.SetValue("FEndDate", curDate.Date > startDate ? curDate.Date : startDate.AddDays(1));
                this.View.UpdateView("FEndDate");
            }
            else
            {
                this.View.GetControl("FINTERESTOBJID").Visible = false;
                this.View.UpdateView("FINTERESTOBJID");
                this.View.GetControl("FStartDate").Visible = false;
                this.View.UpdateView("FStartDate");
                this.View.Model.SetValue("FEndDate", curDate.Date);
                this.View.UpdateView("FEndDate");
            }
        }

        public override void AfterButtonClick(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.AfterButtonClickEventArgs e)
        {
            base.AfterButtonClick(e);
            if (StringUtils.EqualsIgnoreCase(e.Key, "FOK"))
            {
                DateTime tmpStartDate = Convert.ToDateTime(this.View.Model.GetValue("FStartDate"));
                DateTime tmpEndDate = Convert.ToDateTime(this.View.Model.GetValue("FEndDate"));
                // In list mode both checks are skipped, so any end date is returned and the list
                // checks it against each bill.
                if (tmpStartDate.CompareTo(DateTime.Parse(LastEndDate).Date) <= 0 && SrcBillNo != null)
                {
                    this.View.ShowWarnningMessage(ResManager.LoadKDString("开始日期必须大于上次计息日期", "0031140000018667", SubSystemType.FI));
                    return;
                }
                if (tmpStartDate.CompareTo(tmpEndDate) > 0 && SrcBillNo != null)
                {
                    this.View.ShowWarnningMessage(ResManager.LoadKDString("结束日期必须大于起始日期", "0031140000018668", SubSystemType.FI));
                    return;
                }
                var returnDict = new Dictionary<string, object>();
                returnDict.Add("FStartDate", tmpStartDate);
                returnDict.Add("FEndDate", tmpEndDate);
                //返回供主窗体读取的数据
                this.View.ReturnToParentWindow(returnDict);
                this.View.Close();
            }
            else
            {
                this.View.Close();
            }
        }
    }
}
