/*
 * Checks that the SC feature is available before the system-parameter form opens, then locks parts
 * of the form according to the organization. OnInitialize reads the OrgId custom parameter into
 * _orgId and sets the parent form's Save, Report and FOrgId controls. AfterBindData uses the same
 * _orgId to enable or disable FPanel in the same way.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.VerificationHelper.Verifiers;
using System;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn
{
    /// <summary>
    /// 资金管理系统参数插件
    /// </summary>
    [Description("资金管理系统参数插件")]
    public class SCSystemParameterEdit : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// A value of zero enables editing; a missing OrgId parameter also becomes zero, because
        /// Convert.ToInt64(null) returns 0.
        /// </summary>
        private long _orgId;

        /// <summary>
        /// 打开单据前事件
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);

            // 检查功能
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        /// <summary>
        /// 初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(BOS.Core.DynamicForm.PlugIn.Args.InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // 取出当前组织
            _orgId = Convert.ToInt64(e.Paramter.GetCustomParameter("OrgId"));

            // 界面进来之前控制
            if (this._orgId == 0)
            {
                // Save and Report on the parent toolbar stay usable only when the org id is zero.
                View.ParentFormView.GetMainBarItem("tbSave").Enabled = true;
                View.ParentFormView.GetMainBarItem("tbReport").Enabled = true;
            }
            else
            {
                View.ParentFormView.GetMainBarItem("tbSave").Enabled = false;
                View.ParentFormView.GetMainBarItem("tbReport").Enabled = false;
            }

            // The org field stays locked in both cases, and the action call sends these
            // parent-form changes.
            View.ParentFormView.GetControl("FOrgId").Enabled = false;
            View.SendDynamicFormAction(View.ParentFormView);
        }


        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            // 界面控制
            if (this._orgId == 0)
                View.StyleManager.SetEnabled("FPanel", "FPanel", true);
            else
                View.StyleManager.SetEnabled("FPanel", "FPanel", false);
        }

    }
}
