/*
 * Points the shared fund-bill base at the creating-organization field instead of its default
 * organization field.
 */
using System.ComponentModel;
using Kingdee.BOS.Core.Bill.PlugIn.Args;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.BaseRate
{
    [Description("基准利率币别默认当前组织本位币插件")]
    public class BaseRateEdit : ScBillEditBase
    {
        protected override void InitKeyValue()
        {
            this.orgFieldKey = "FCreateOrgId";
        }
    }
}
