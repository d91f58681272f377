/*
 * Handles the internal interest bill form. Opening it first runs the base pre-open step, then
 * checks the SC feature as the list plugin does. After data is bound, FDescription is rebuilt from
 * a localized template filled with the interest object's name and the FInterestExtent period text,
 * so any stored description is replaced each time the form binds data.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.SC.Common.Core.Models;
using System;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Interest
{
    [Description("内部利息单表单插件")]
    public class InterestBillEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 打开页面
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            FeatureVerifier.CheckFeature(e.Context, EnumSCVerifyConst.SC);
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            // 填充摘要值
            SetDescriptionValue();
        }

        /// <summary>
        /// 汇总填充摘要的值
        /// </summary>
        private void SetDescriptionValue()
        {
            string interestExtent = this.Model.DataObject.GetValue<string>("FInterestExtent", string.Empty);
            DynamicObject interestObject = this.View.Model.GetValue("FObjectID") as DynamicObject;
            // With no object selected, the null-conditional gives null and Convert.ToString turns
            // it into an empty name, so the text is still built.
            string objectName = Convert.ToString(interestObject?["Name"]);

            string description = string.Format(ResManager.LoadKDString("计息对象[ {0} ]在[{1}]期间的利息", "003851000012413", SubSystemType.SC), objectName, interestExtent);
            this.Model.SetValue("FDescription", description);
            this.View.UpdateView("FDescription");
        }
    }
}
