/*
 * Adds a feature check to the internal account opening list: after the base pre-open handling,
 * FeatureVerifier checks the SC feature for the context before the list opens.
 */
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.K3.FIN.SC.Common.Core.Models;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.InnerAcctInit
{
    [Description("资金内部账户期初列表插件")]
    public class InnerAcctInitList : AbstractListPlugIn
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            FeatureVerifier.CheckFeature(e.Context, EnumSCVerifyConst.SC);
        }
    }
}
