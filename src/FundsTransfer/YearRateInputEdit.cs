/*
 * On FOK, returns the FYearRate field value as text to the opening window; every button closes the
 * dialog.
 */
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.ComponentModel;
 
namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsTransfer
{
    [Description("输入利率表单插件")]
    public class YearRateInputEdit : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public override void AfterButtonClick(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.AfterButtonClickEventArgs e)
        {
            base.AfterButtonClick(e);
            if (StringUtils.EqualsIgnoreCase(e.Key, "FOK"))
            {
                ///返回供主窗体读取的数据
                this.View.ReturnToParentWindow(this.View.Model.GetValue("FYearRate").ToString());
                this.View.Close();
            }
            else
            {
                this.View.Close();
            }           
        }
    }
}
