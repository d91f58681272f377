/*
 * Acts as an abstract base for cash-related bill plug-ins and limits organizations to those that
 * have a cashier start date set. In multi-organization mode, a new bill is refused when no
 * organization has started. A new bill loses its default funds organization when that organization
 * has no start date. Organization lookups are filtered to started organizations, and changing the
 * funds organization clears the bank account. Subclasses can extend the new-bill step by
 * overriding ActionAfterCreateNewData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.FIN.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.K3.FIN.SC.Common.Core;
using Kingdee.BOS.Core.List;
using Kingdee.K3.FIN.Business.PlugIn;
using Kingdee.BOS.Core.SqlBuilder;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown
{
    /// <summary>
    /// 资金下拨表单插件基类
    /// </summary>
    [Description("资金下拨业务，信贷业务相关单据表单插件抽象基类")]
    public abstract class FundsDownBaseEdit : ScBillEditBase
    {
        /// <summary>
        /// 表单创建前
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Single-organization contexts skip the start check entirely.
            if (!e.Context.IsMultiOrg)
            {
                return;
            }

            bool startCN = CommonServiceHelper.IsExistOrgHadBeenStartedDate(e.Context, "CN", 0, "CNStartDate");
            // Only adding a new bill is blocked, so existing bills still open when no organization
            // has started.
            if (!startCN && e.OpenParameter.Status.Equals(OperationStatus.ADDNEW))
            {
                // 出纳管理系统中没有组织设置启用，不能进行业务操作，请在出纳管理启用日期中启用！
                string message = ResManager.LoadKDString("出纳管理系统中没有组织设置启用，不能进行业务操作，请在出纳管理启用日期中启用！", "003851000011896", SubSystemType.FIN, new object[0]);
                e.CancelMessage = message;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 创建新单据
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            // Runs after the base handling, so overrides see the model's default values already in
            // place.
            ActionAfterCreateNewData();
        }

        /// <summary>
        /// F7 弹出前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // 设置组织使用单位过滤条件
            switch (e.FieldKey)
            {
                // All three organization fields share the same started-organization filter.
                case "FORGID":
                case "FPAYORGID":
                case "FFundsOrgID":
                    e.ListFilterParameter.Filter = this.SetStartedOrgFilter(e.ListFilterParameter.Filter);
                    break;
            }
        }

        /// <summary>
        /// 值改变时
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            switch (e.Field.Key)
            {
                // The bank account belongs to the previous funds organization, so it is cleared
                // whenever that organization changes.
                case "FFundsOrgID":
                    // 清空出纳账户
                    this.Model.SetValue("FBankActID", null);
                    break;
            }
        }

        /// <summary>
        /// 创建完单据后处理
        /// </summary>
        protected virtual void ActionAfterCreateNewData()
        {
            // 获取资金组织默认值
            long fundsOrgId = this.Model.GetBaseDataID("FFundsOrgID", 0);
            string orgPara = CommonServiceHelper.GetParamterByCtgOrgAcct(this.Context, "CN", 0, fundsOrgId, "CNStartDate");
            // An empty parameter means the default organization has no cashier start date, so the
            // field is cleared and the user must pick a started one.
            if (orgPara.Length <= 0)
            {
                // 资金组织取值取不到出纳启用日期则清空资金组织
                this.Model.SetValue("FFundsOrgID", null);
            }
        }

        /// <summary>
        /// 增加已启用的组织过滤条件
        /// </summary>
        protected string SetStartedOrgFilter(string listFilter)
        {
            string filterClause = string.Empty;
            List<long> orgids = CommonServiceHelper.GetOrgsWithStartDate(this.Context, "CN", "CNStartDate", 0);
            if (orgids.Count <= 0)
            {
                // The condition is always false, so the lookup lists nothing when no organization
                // has started.
                filterClause = " 1 = 2 ";
            }
            else
            {
                // Organization ids 100 and 101 give "FORGID in (100,101)".
                filterClause = string.Format("FORGID in ({0})", string.Join(",", orgids));
            }
            if (string.IsNullOrWhiteSpace(listFilter))
            {
                return filterClause;
            }
            // Appended with AND so any existing filter still applies: X becomes "X AND FORGID in
            // (100)".
            return listFilter + " AND " + filterClause;
        }
    }
}
