/*
 * List plug-in for the funds request bill. Its only work is to run the base pre-open handling and
 * then the "SC" feature check each time the list is about to open, so the list's use depends on
 * that feature being present. It has no toolbar, lookup or data handling of its own.
 */
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.VerificationHelper.Verifiers;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown
{
    /// <summary>
    /// 资金请款单列表插件
    /// </summary>
    [Description("资金请款单列表插件")]
    public class FundsApplyList : AbstractListPlugIn
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // 该插件只在集成专版功能的版本中使用，集团版不需要使用专版功能
            // 这里做了版本控制，保证该插件只运行在集成了专版功能的版本中
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }
    }
}
