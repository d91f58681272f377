/*
 * Gates the internal interest bill list on the SC feature: PreOpenForm runs the base handling
 * first, then FeatureVerifier checks EnumSCVerifyConst.SC against the context carried by the event
 * arguments.
 */
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.FIN.SC.Common.Core.Models;
using Kingdee.K3.FIN.SC.ServiceHelper;
using Kingdee.BOS.VerificationHelper.Verifiers;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Interest
{
    [Description("内部利息单列表插件")]
    public class InterestBilList : AbstractListPlugIn
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            FeatureVerifier.CheckFeature(e.Context, EnumSCVerifyConst.SC);
        }
    }
}
