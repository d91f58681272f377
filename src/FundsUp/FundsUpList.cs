/*
 * Restricts this funds list to a feature check, a single-bill filter and toolbar visibility.
 * Opening is gated on the "SC" feature. When the opener passes a positive id under
 * "BillPrimaryKeys", the list is narrowed to that one bill. The image and scan buttons are hidden
 * whenever the image system parameter is off, and this is rechecked after each bind and view state
 * update.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper.Verifiers;
using System;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsUp
{
    [Description("资金上拨单列表插件")]
    public class FundsUpList : AbstractListPlugIn
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // The check uses the event's context, since it runs during form opening rather than on
            // an already bound view.
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Called here and again after view state updates, so the buttons are hidden again each
            // time either event fires.
            HideScanControl();
        }

        public override void AfterUpdateViewState(EventArgs e)
        {
            base.AfterUpdateViewState(e);
            HideScanControl();
        }

        public override void PrepareFilterParameter(FilterArgs e)
        {
            base.PrepareFilterParameter(e);
            if (!(this.View.OpenParameter is ListOpenParameter))
            {
                return;
            }
            ListOpenParameter listParamater = (ListOpenParameter)this.View.OpenParameter;
            if (listParamater == null)
            {
                return;
            }
            var primaryKeyValue = listParamater.GetCustomParameter("BillPrimaryKeys");
            if (primaryKeyValue != null)
            {
                // A value that is not numeric makes Convert.ToInt64 throw. Zero or a negative id
                // leaves the filter unchanged.
                long billPrimaryKey = Convert.ToInt64(primaryKeyValue);
                if (billPrimaryKey > 0)
                {
                    // For example, a parameter of 123 adds " FID = 123 ", joined to any existing
                    // filter with AND.
                    e.FilterString = Kingdee.BOS.Util.StringUtils.JoinFilterString(e.FilterString, string.Format(" FID = {0} ", billPrimaryKey), "AND");
                }
            }

        }
        private void HideScanControl()
        {
            object value = SystemParameterServiceHelper.GetParamter(this.Context, 0, 0, "ASC_SysParameter", "FUseImageSystem");
            // A missing parameter counts as off, as does a value equal to "False" ignoring case.
            // Any other value, such as "True", leaves the three buttons as they are.
            if (value == null || StringUtils.EqualsIgnoreCase(value.ToString(), false.ToString()))
            {
                this.View.GetMainBarItem("tbViewImage").Visible = false;

                // 扫描
                this.View.GetMainBarItem("tbBtnCover").Visible = false;

                this.View.GetMainBarItem("tbBtnCoverView").Visible = false;
            }            
        }
    }

}
