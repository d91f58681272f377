/*
 * Filter form plug-in for the internal interest statistics report. Before binding, it caches
 * currencies whose document status is 'C' and forbid status is 'A' in the user's locale, and fills
 * the FCurrencyID combo from that cache. When OK is pressed, it rejects a start date after the end
 * date and writes the names of the chosen currencies, taken from the same cache, into
 * FCurrencyName. Funds-organization lookups and typed numbers can be limited to organizations the
 * user has permission on, while interest-object lookups are limited to the chosen pay/receive
 * organizations. When settings are parsed, it widens the interest-spread column and rebuilds the
 * summary rows from two checkboxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.CommonFilter.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.FIN.Core;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Filter
{
    /// <summary>
    /// 内部利息统计表过滤条件
    /// </summary>
    [Description("内部利息统计表过滤条件")]
    public class InterestFilter : AbstractCommonFilterPlugIn
    {
        /// <summary>
        /// 币别数据 - key：币别ID， value：币别名称
        /// </summary>
        private Dictionary<string, string> _currencyData;

        public override void BeforeBindData(EventArgs e)
        {
            base.BeforeBindData(e);


            QueryBuilderParemeter parameter = new QueryBuilderParemeter();
            parameter.FormId = "BD_Currency";

            parameter.SelectItems = SelectorItemInfo.CreateItems("FName,FCURRENCYID");
            // The locale condition keeps the names in the user's language. The loop below uses
            // Dictionary.Add, which throws if a currency id appears twice in the result.
            parameter.FilterClauseWihtKey = string.Format(" FDOCUMENTSTATUS = 'C' AND FFORBIDSTATUS = 'A' and FLocaleid = {0}", Context.UserLocale.LCID);
            var data = QueryServiceHelper.GetDynamicObjectCollection(Context, parameter);

            _currencyData = new Dictionary<string, string>();
            foreach (var item in data)
            {
                // The cache is keyed by the currency id as text, which is the same form the combo
                // later returns in ButtonClick.
                _currencyData.Add(item["FCURRENCYID"].ToString(), item["FName"].ToString());
            }
            BindComboBox(Context, this.View.GetFieldEditor<ComboFieldEditor>("FCurrencyID", -1));
        }

        /// <summary>
        /// 为币别下拉列表赋值
        /// </summary>
        private void BindComboBox(Kingdee.BOS.Context ctx, ComboFieldEditor combobox)
        {
            List<EnumItem> listEnum = new List<EnumItem>();

            // With a null or empty cache the list stays empty, and the combo is given no items.
            if (this._currencyData != null && this._currencyData.Count > 0)
            {
                foreach (var tmp in _currencyData)
                {
                    EnumItem enumItem = new EnumItem();
                    enumItem.EnumId = tmp.Key;
                    // EnumId and Value are both the currency id, so the stored selection is a list
                    // of ids while users see only the localized names.
                    enumItem.Value = tmp.Key;
                    enumItem.Caption = new LocaleValue(tmp.Value, ctx.UserLocale.LCID);//枚举项显示的名称
                    listEnum.Add(enumItem);
                }
            }
            combobox.SetComboItems(listEnum);
        }

        /// <summary>
        /// 基础资料F7选择的过滤
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            switch (e.FieldKey)
            {
                case "FInterestObjID":
                    // The multi-select field yields a collection, and each row's FPayRecOrgID_Id
                    // is the organization id. For example, organizations 1 and 2 give " FPAYORGID
                    // in (1,2) ". With none chosen, the lookup is left unfiltered.
                    DynamicObjectCollection payRecOrgs = this.Model.GetValue("FPayRecOrgID") as DynamicObjectCollection;
                    if (payRecOrgs == null || payRecOrgs.Count <= 0)
                    {
                        break;
                    }
                    // This assigns the filter outright rather than joining it to any existing
                    // filter.
                    e.ListFilterParameter.Filter = string.Format(" FPAYORGID in ({0}) ", string.Join(",", payRecOrgs.Select(dy => dy["FPayRecOrgID_Id"])));
                    break;

                case "FFundsOrgID":
                    // The permission filter is added only when a funds organization is already set
                    // (id > 0). With the field empty, this code does not restrict the lookup.
                    var currentOrg = BillExtension.GetBaseDataID(this.Model, "FFundsOrgID");
                    if (currentOrg > 0)
                        e.ListFilterParameter.Filter = StringUtils.JoinFilterString(e.ListFilterParameter.Filter, OrgsWithPermission(), "AND");
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// 基础资料按编码录入前的过滤(直接录入)
        /// </summary>
        ///<param name="e"></param>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);

            if (e.BaseDataFieldKey.ToUpperInvariant().Equals("FFUNDSORGID"))
            {
                // Typed-in numbers are restricted on every call, unlike the F7 lookup, which
                // depends on the field's current value.
                e.Filter = StringUtils.JoinFilterString(e.Filter, OrgsWithPermission(), "AND");
            }
        }

        public override void OnParseSetting(OnParseSettingEventArgs e)
        {
            base.OnParseSetting(e);
            ICommonFilterModelService service = (ICommonFilterModelService)this.Model;
            // 设置息差的列宽
            var interestExtentField = service.ColumnObject.GetField("FInterestExtent") as ColumnField;
            // Widths below 150 are raised to 150, and the default width is set too. Wider columns
            // are left unchanged.
            if (interestExtentField.ColWidth < 150)
            { interestExtentField.ColWidth = interestExtentField.DefaultColWidth = 150; }
            var summaryFields = service.SummaryObject.SummaryFieldList;
            // Summary rows are rebuilt on every parse: first the field at index 0, then index 2 if
            // FIsShowInst is checked, then index 1 if FIsShowPayRec is checked, in that order.
            // With both options on, the list must hold at least three fields.
            service.SummaryObject.SummaryRows.Clear();
            service.SummaryObject.SummaryRows.Add(summaryFields[0]);
            var isShowInst = this.Model.GetValue<bool>("FIsShowInst");
            if (isShowInst)
            { service.SummaryObject.SummaryRows.Add(summaryFields[2]); }
            var isShowPayRec = this.Model.GetValue<bool>("FIsShowPayRec");
            if (isShowPayRec)
            { service.SummaryObject.SummaryRows.Add(summaryFields[1]); }
        }

        /// <summary>
        /// 点击按钮事件
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            if (e.Key.ToUpperInvariant().Equals("FBTNOK"))
            {
                DateTime startDate = Convert.ToDateTime(this.Model.GetValue("FStartDate"));
                DateTime endDate = Convert.ToDateTime(this.Model.GetValue("FEndDate"));

                // Both values are full DateTime values, so the comparison includes any time part.
                if (startDate > endDate)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("起始日期不能大于结束日期！", "003851000013779", SubSystemType.FIN));
                    e.Cancel = true;
                    return;
                }
                string currencyId = Model.GetValue<string>("FCurrencyID");
                //存储币别名称
                if (!String.IsNullOrWhiteSpace(currencyId))
                {
                    // The combo value is a comma-separated list of ids. For example, "1,7" with
                    // the cache mapping 1→A and 7→B gives "A,B". Names follow cache order, ids
                    // missing from the cache are dropped, and a blank value leaves FCurrencyName
                    // unchanged.
                    string[] _currencyIdArray = currencyId.Split(',');
                    List<string> _currencyNameArray = new List<string>();
                    foreach (var tmp in _currencyData)
                    {
                        if (_currencyIdArray.Contains(tmp.Key))
                            _currencyNameArray.Add(tmp.Value);
                    }
                    Model.SetValue("FCurrencyName", string.Join(",", _currencyNameArray));
                }

            }
        }

        /// <summary>
        /// 过滤当用用户有查看权限的业务单元
        /// </summary>
        /// <returns></returns>
        protected string OrgsWithPermission()
        {
            // Requests the organizations where the user holds the given permission item on this
            // filter's form.
            List<long> permOrgIds = CommonServiceHelper.GetPermissionOrgIdList(
                Context,
                View.BusinessInfo.GetForm().Id,
                "6e44119a58cb4a8e86f6c385e14a17ad");
            string filter = string.Empty;
            // An empty result returns an empty string instead of building an empty IN list such as
            // "FORGID in ()".
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(permOrgIds) ||
                permOrgIds.Count == 0)
            {
                return filter;
            }
            return string.Format(" FORGID in ({0})", string.Join(",", permOrgIds));
        }
    }
}
