/*
 * List plug-in for linked payment bills that checks the SC feature through FeatureVerifier before
 * the list form opens.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.VerificationHelper.Verifiers;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.LinkPayBill
{
    [Description("联动支付单列表插件")]
    public class LinkPayBillList : AbstractListPlugIn
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }
    }
}
