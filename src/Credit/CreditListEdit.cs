/*
 * A list plug-in for credit bills that checks the "SC" feature before the list opens and handles
 * two toolbar buttons. The accrual button requires at least one selected row and a passing
 * function permission check on the SC_Credit business object. It then opens the SC_AccruedInterest
 * form, passing the selected primary keys joined by commas as the CreditFID parameter. The tracing
 * button requires exactly one selected row, loads that bill, and hands it to a shared helper that
 * looks up the related internal interest payment bills.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.K3.FIN.Core;
using System.Collections.Generic;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Credit
{
    /// <summary>
    /// 信贷单列表插件
    /// </summary>
    [Description("信贷单列表插件")]
    public class CreditListEdit : AbstractListPlugIn
    {
        /// <summary>
        /// 功能权限参数
        /// </summary>
        private const string FIN_ACCRUEDINTEREST = "58363d2d39360f";

        /// <summary>
        /// 列表插件预打开时进行版本控制
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // 该插件只在集成专版功能的版本中使用，集团版不需要使用专版功能
            // 这里做了版本控制，保证该插件只运行在集成了专版功能的版本中
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        /// <summary>
        /// 工具条⼀击事件
        /// </summary>
        /// <param name="e">接⼝参数类实例</param>
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);

            // Keys are upper-cased before matching, so "tbAccruInter" and "TBACCRUINTER" both
            // reach the accrual case. Any key not listed falls to the default and does nothing.
            switch (e.BarItemKey.ToUpper())
            {
                case "TBACCRUINTER":
                    this.AccruedInterest();
                    break;

                case "TBQUERYINTEREST":
                    this.QueryInterestBill();
                    break;

                default:

                    break;
            }
        }

        #region 按钮事件
        /// <summary>
        /// The selection is checked before the permission call, so a user with no rows selected
        /// gets the warning without any permission request being made.
        /// </summary>
        private void AccruedInterest()
        {
            if (this.ListView.SelectedRowsInfo == null || this.ListView.SelectedRowsInfo.Count < 1)
            {
                string msg = ResManager.LoadKDString("请至少选择一条分录再进行预提利息", "0031140000023835", Kingdee.BOS.Resource.SubSystemType.FIN);
                this.View.ShowWarnningMessage(msg);
                return;
            }

            BusinessObject _businessObject = new BusinessObject();
            _businessObject.Id = "SC_Credit";
            _businessObject.SubSystemId = View.OpenParameter.SubSystemId;
            _businessObject.PermissionControl = 1;
            PermissionAuthResult permissionResult = Kingdee.BOS.ServiceHelper.PermissionServiceHelper.FuncPermissionAuth(
                this.Context,
                _businessObject,
                FIN_ACCRUEDINTEREST);
            // A failed check ends the method here. No form is opened and this code shows no
            // message.
            if (!permissionResult.Passed)
            {
                return;
            }
            // The keys are kept as strings and joined with commas. For example, selected rows with
            // keys 100 and 101 give CreditFID = "100,101".
            string[] creditIds = this.ListView.SelectedRowsInfo.Select(s => s.PrimaryKeyValue).ToArray();

            BusinessDataServiceHelper.Load(this.Context, creditIds, this.View.BillBusinessInfo.GetDynamicObjectType());
            var param = new Dictionary<string, string>() {
                { "CreditFID", string.Join(",", creditIds) } };
            BaseFunction.OpenDynamicForm(
                this.Context,
                this.View,
                "SC_AccruedInterest",
                param);
        }

        /// <summary>
        /// 联查内部利息发放单
        /// </summary>
        private void QueryInterestBill()
        {
            // Unlike accrual, tracing needs exactly one row. Zero rows and two or more rows both
            // get the same advisory message.
            if (this.ListView.SelectedRowsInfo == null || this.ListView.SelectedRowsInfo.Count != 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择一条分录再进行联查！", "003192000009325", Kingdee.BOS.Resource.SubSystemType.FIN), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }
            // The whole bill is loaded with the list's bill object type, because the helper takes
            // the data object, the view and the context rather than just a key.
            var data = BusinessDataServiceHelper.LoadSingle(Context, this.ListView.SelectedRowsInfo[0].PrimaryKeyValue, View.BillBusinessInfo.GetDynamicObjectType());

            CreditCommonFun.QueryInterestBill(data, this.View, Context);
        }
        #endregion
    }
}
