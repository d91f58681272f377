/*
 * Customizes the edit form for a funds allocation bill whose entry rows each carry a contact
 * organization, bank details, an internal account and a settle type. Lookup lists (F7) and
 * typed-number entry are narrowed by building SQL filter strings; these are appended with AND to
 * any filter already present. Field-change handlers keep entry rows consistent. Clearing a contact
 * org resets its dependent fields and then looks up a default internal account. The header settle
 * type is copied to every row. The entryKey field set in InitKeyValue is shared with the
 * row-reading helpers. The isCopyEntryRow flag set in BeforeDoOperation is read and reset by
 * AfterCreateNewEntryRow.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.SC.Common.Core;
using Kingdee.K3.FIN.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown
{
    /// <summary>
    /// const:资金下拨单
    /// </summary>
    [Description("资金下拨单表单插件")]
    public class FundsDownEdit : FundsDownBaseEdit
    {
        #region Life Cycle

        /// <summary>
        /// 打开单据前
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Runs after the base handler, using the context carried by the open event rather than
            // the plug-in's own.
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        protected override void InitKeyValue()
        {
            base.InitKeyValue();
            // Assigned after the base call so this entry key replaces any base value; DataChanged
            // and GetBillIDs read rows through it.
            entryKey = "FFundsDownEntry";
        }
        #endregion

        #region 界面事件
        /// <summary>
        /// F7字段过滤操作
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // Fields not matched here keep whatever filter the base handler produced.
            switch (e.FieldKey)
            {
                //付款类型
                case "FHSettleTypeID":
                    //G参数是否控制资金账户和结算账户使用范围一致
                    var parameterValue = SystemParameterServiceHelper.GetParamter(this.Context, 0, 0, "SC_SystemParameter",
                        SystemParaKeyConst.SC_FFundsControl, 0);
                    // A null parameter takes the else branch. With the parameter true, the list
                    // allows types '2' and '3' minus settle categories '19' and '20' and FID
                    // 20610. Otherwise it allows type '2' minus the same categories, or FID 9.
                    if (parameterValue != null && Convert.ToBoolean(parameterValue))
                    {
                        // An empty or whitespace filter is replaced outright, so the result never
                        // starts with a dangling AND.
                        if (String.IsNullOrWhiteSpace(e.ListFilterParameter.Filter))
                        {
                            e.ListFilterParameter.Filter = "  ((FTYPE in ( '2','3' ) AND (FSETTLECATEGORY<>'19' AND FSETTLECATEGORY<>'20' )) AND FID!=20610  )";
                        }
                        else
                        {
                            e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + " AND ((FTYPE in ( '2','3' ) AND (FSETTLECATEGORY<>'19' AND FSETTLECATEGORY<>'20' )) AND FID!=20610  ) ";
                        }
                    }
                    else
                    {
                        //原来就有的存现使用单据头付款类型
                        if (String.IsNullOrWhiteSpace(e.ListFilterParameter.Filter))
                        {
                            e.ListFilterParameter.Filter = " ((FTYPE = '2' AND (FSETTLECATEGORY<>'19' AND FSETTLECATEGORY<>'20')) OR FID=9) ";
                        }
                        else
                        {
                            e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + " AND ((FTYPE = '2' AND (FSETTLECATEGORY<>'19' AND FSETTLECATEGORY<>'20')) OR FID=9) ";
                        }
                    }
                    break;
                case "FBankActID":
                    // With no header bank the ID is 0 and the list keeps its filter. With bank 5
                    // any existing filter is replaced by "FBANKID = 5".
                    var bankID = Model.GetBaseDataID("FBankID");
                    if (bankID > 0)
                    {
                        e.ListFilterParameter.Filter = string.Format("FBANKID = {0}", bankID);
                    }
                    break;
                case "FOrgAccountID":
                    // Same rule as the header account, but per row: the bank comes from
                    // FEntryBankID on the row being edited.
                    var orgInnerAccountBankID = this.Model.GetBaseDataID("FEntryBankID", e.Row);
                    if (orgInnerAccountBankID > 0)
                    {
                        e.ListFilterParameter.Filter = string.Format("FBANKID = {0}", orgInnerAccountBankID);
                    }
                    break;
                //资金组织
                case "FFundsOrgID":
                    // The funds org list is cut to orgs the user has permission on, then further
                    // to orgs that have a start date.
                    e.ListFilterParameter.Filter = GetStartedOrgFilter(StringUtils.JoinFilterString(e.ListFilterParameter.Filter, this.OrgsWithPermission(), "AND"));
                    break;
                //往来组织
                case "FOrgId":
                    {
                        // Contact orgs are only limited to orgs with a start date; no permission
                        // filter is added here.
                        e.ListFilterParameter.Filter = GetStartedOrgFilter(e.ListFilterParameter.Filter);
                        break;
                    }
                case "FRECBILLID":
                    e.ListFilterParameter.Filter = this.GetFilterBillRec(e.ListFilterParameter.Filter);
                    break;
            }
        }

        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            // Typed org numbers go through the same filters as the F7 lists, so both entry paths
            // see the same set of orgs.
            if (StringUtils.EqualsIgnoreCase(e.BaseDataFieldKey, "FFundsOrgID"))
            {
                e.Filter = GetStartedOrgFilter(StringUtils.JoinFilterString(e.Filter, this.OrgsWithPermission(), "AND"));
            }
            if (StringUtils.EqualsIgnoreCase(e.BaseDataFieldKey, "FOrgId"))
            {
                e.Filter = GetStartedOrgFilter(e.Filter);
            }
        }
        /// <summary>
        /// 当单据体行前关键字段值被更新后触发
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // Clearing runs first, which leaves FOrgInnerActID at 0. That satisfies the
            // innerOrgActId <= 0 check in SetDefaultInnerAccountValue, so a default is then looked
            // up for the new org.
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FOrgId") && e.OldValue != e.NewValue)
            {
                ClearAboutValue(e.Row);
                ////获取当前往来组织默认内部账户值
                SetDefaultInnerAccountValue(e.Row);
            }
            else if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FHSettleTypeID")
                 && Convert.ToString(e.OldValue) != Convert.ToString(e.NewValue))
            {
                // Old and new header settle types are compared as strings. On a change the new
                // value is written by ID into every entry row and each row is refreshed; an empty
                // entry does nothing.
                int rowCount = this.View.Model.GetEntryRowCount(this.entryKey);
                if (rowCount == 0)
                {
                    return;
                }
                for (int i = 0; i < rowCount; i++)
                {
                    this.View.Model.SetItemValueByID("FSettleTypeID", e.NewValue, i);
                    this.View.UpdateView("FSettleTypeID", i);
                }
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Runs on every bind and again after each view-state update, so the scan buttons stay
            // hidden or required.
            HideScanControl();
            // The exchange rate is only initialized for new bills, not when an existing bill is
            // opened.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                SetExchangeRate();
            }

            // Only bills created by push or by reference are checked; other creation paths return
            // here.
            if (!this.View.OpenParameter.CreateFrom.In(CreateFrom.Push, CreateFrom.CreateRef))
            {
                return;
            }
            // For each row whose account has a positive internal account ID, the internal account
            // is read back. It is cleared unless its org set group is 2 and both its mapping org
            // and use org equal the row's contact org. Example: contact org 100, use org 100,
            // mapping org 200 gives a cleared row.
            var entrys = Model.DataObject["FundsDownEntry"] as DynamicObjectCollection;
            for (int i = 0; i < entrys.Count; i++)
            {
                var orgAccount = entrys[i]["FOrgAccountID"] as DynamicObject;
                if (orgAccount == null)
                {
                    continue;
                }
                var innerActID = Convert.ToInt64(orgAccount["FINNERACCOUNTID_ID"]);
                if (innerActID <= 0)
                {
                    continue;
                }
                var contactOrg = Convert.ToInt64(entrys[i]["FOrgId_Id"]);
                var innerActData = GetInnerObject(innerActID);
                //没有授权此往来单位-内部账户，则不赋值
                if (Convert.ToInt32(innerActData["FORGSETGROUP"]) != 2
                    || Convert.ToInt64(innerActData["FMAPPINGORGID"]) != contactOrg
                    || Convert.ToInt64(innerActData["FUSEORGID"]) != contactOrg)
                {
                    Model.SetValue("FOrgInnerActID", null, i);
                }
            }
        }

        public override void AfterUpdateViewState(EventArgs e)
        {
            base.AfterUpdateViewState(e);
            HideScanControl();
        }

        /// <summary>
        /// 影像控制相关
        /// </summary>
        private void HideScanControl()
        {
            // A null parameter or a value equal to "False" (case-insensitive) hides the three
            // image buttons and the scan point. Any other value keeps them and makes the scan
            // point mandatory.
            var imageSystem = SystemParameterServiceHelper.GetParamter(this.Context, 0, 0
                , "ASC_SysParameter", "FUseImageSystem", 0);
            if (imageSystem == null
                || StringUtils.EqualsIgnoreCase(imageSystem.ToString(), false.ToString()))
            {
                this.View.GetMainBarItem("tbViewImage").Visible = false;
                this.View.GetMainBarItem("tbBtnCover").Visible = false;
                this.View.GetMainBarItem("tbBtnCoverView").Visible = false;
                this.View.GetControl("FScanPoint").Visible = false;
            }
            else
            {
                this.View.GetControl("FScanPoint").SetCustomPropertyValue("MustInput", true);
            }
        }
        /// <summary>
        /// Reads only the org set group, use org and mapping org of one internal account by its
        /// FID, and returns the first row of the query.
        /// </summary>
        private DynamicObject GetInnerObject(long innerId)
        {
            var selectorItems = new List<SelectorItemInfo>();
            selectorItems.Add(new SelectorItemInfo("FORGSETGROUP"));
            selectorItems.Add(new SelectorItemInfo("FUSEORGID"));
            selectorItems.Add(new SelectorItemInfo("FMAPPINGORGID"));
            var queryParameter = new QueryBuilderParemeter
            {
                FormId = "CN_INNERACCOUNT",
                FilterClauseWihtKey = string.Format(" FID={0} ", innerId),
                SelectItems = selectorItems
            };
            var data = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParameter);
            return data[0];
        }
        /// <summary>
        ///清空对应往来组织关联字段
        /// </summary>
        /// <param name="row"></param>
        private void ClearAboutValue(int row)
        {
            // Zero is written as the empty ID for the row's bank, account and internal account, so
            // values left from the previous contact org do not carry over.
            this.View.Model.SetValue("FEntryBankID", 0, row);
            this.View.Model.SetValue("FOrgAccountID", 0, row);
            this.View.Model.SetValue("FOrgInnerActID", 0, row);
        }

        /// <summary>
        /// 设置往来组织"内部账户"为上次默认值，若没有使用默认值则不赋值
        /// </summary>
        protected void SetDefaultInnerAccountValue(int row)
        {
            // Queries only when funds org and contact org are set and the internal account is
            // empty. The query needs status 'C', forbid status 'A', default flag '1', org set
            // group '2', creator = funds org, and use and mapping org = contact org. Example:
            // funds org 10, contact org 20 gives FCREATEORGID=10 AND FUseOrgId=20 AND
            // FMAPPINGORGID=20. No match writes null; with several matches the first row is used.
            long fundsOrgID = this.Model.GetBaseDataID("FFundsOrgID");
            long contactOrgID = this.Model.GetBaseDataID("FOrgId", row);
            //内部账户
            long innerOrgActId = this.Model.GetBaseDataID("FOrgInnerActID", row);

            //资金组织、往来组织不为空且内部账户为空
            if (fundsOrgID > 0 && contactOrgID > 0 && innerOrgActId <= 0)
            {
                string filterClauseWihtKey = " FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FISDEFAULTINNERACCT='1' ";
                filterClauseWihtKey = string.Format("{0} AND FORGSETGROUP = '2' AND FCREATEORGID={1} AND FUseOrgId={2} AND FMAPPINGORGID={3}", filterClauseWihtKey, fundsOrgID, contactOrgID, contactOrgID);
                var query = new QueryBuilderParemeter()
                {
                    FormId = "CN_INNERACCOUNT",
                    SelectItems = SelectorItemInfo.CreateItems("FID,FNumber,FCreateOrgId,FMAPPINGORGID,FUseOrgId,FOrgSetGroup,FISDEFAULTINNERACCT"),
                    FilterClauseWihtKey = filterClauseWihtKey
                };
                var dyInnerOrgAccounts = QueryServiceHelper.GetDynamicObjectCollection(this.Context, query);
                if (dyInnerOrgAccounts.Count == 0)
                {
                    this.View.Model.SetValue("FOrgInnerActID", null, row);
                }
                else
                {
                    this.View.Model.SetValue("FOrgInnerActID", dyInnerOrgAccounts[0]["FID"], row);
                }
            }
        }

        /// <summary>
        /// 新建数据后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            //设置扫描点
            var fundsOrgID = this.Model.GetBaseDataID("FFundsOrgID");
            // The scan point default depends on the header funds org that is present once the new
            // data has been created.
            var pointID = Kingdee.K3.FIN.ServiceHelper.CommonServiceHelper.GeiDefaultScanPointByOrg(this.Context, fundsOrgID);
            this.Model.SetValue("FScanPoint", pointID);
            //只有非转入新增触发
            if (this.View.OpenParameter.CreateFrom != CreateFrom.Recognition)
            {
                var entity = View.BusinessInfo.GetEntity("FFundsDownEntry");
                //获得单据体数据
                DynamicObjectCollection entryRows = this.Model.GetEntityDataObject(entity);
                if (entryRows == null || entryRows.Count <= 0)
                {
                    return;
                }
                for (int i = 0; i < entryRows.Count; i++)
                {
                    //获取当前往来组织默认内部账户值
                    SetDefaultInnerAccountValue(i);
                }
            }
        }

        #region 单据操作
        /// <summary>
        /// 操作开始后前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            // Marks that the next new entry row comes from a row copy, so AfterCreateNewEntryRow
            // leaves its values alone.
            if (e.Operation.FormOperation.Operation == "CopyEntryRow")
            {//复制分录
                isCopyEntryRow = true;
            }
        }
        /// <summary>
        /// Set by a CopyEntryRow operation and reset at the end of AfterCreateNewEntryRow, so it
        /// covers only the row that the copy creates.
        /// </summary>
        bool isCopyEntryRow = false;
        /// <summary>
        /// 创建新分录行后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FFundsDownEntry") && !isCopyEntryRow)
            {
                // A plain new row starts with contact org and internal account at 0 inside an
                // initialization block. Both cells are then refreshed, and the header settle type
                // is copied in.
                Model.BeginIniti();
                Model.SetValue("FOrgId", 0, e.Row);
                Model.SetValue("FOrgInnerActID", 0, e.Row);
                Model.EndIniti();
                View.UpdateView("FOrgId", e.Row);
                View.UpdateView("FOrgInnerActID", e.Row);
                BringSettleTypeToEntry(e.Row);
            }
            // Reset for every created row, copied or not, so a later plain new row gets the reset
            // again.
            isCopyEntryRow = false;
        }

        private void BringSettleTypeToEntry(int row)
        {
            // A header settle type of 0 means none is chosen, and the row's settle type is left as
            // it is.
            var settleTypeID = this.View.Model.GetBaseDataID("FHSettleTypeID");

            if (settleTypeID > 0)
            {
                View.Model.SetItemValueByID("FSettleTypeID", settleTypeID, row);
                View.UpdateView("FSettleTypeID", row);
            }
        }

        private Dictionary<string, InnerAccountData> CreateInnerAccountDictData()
        {
            Dictionary<string, InnerAccountData> dict = new Dictionary<string, InnerAccountData>();
            long currencyID = Convert.ToInt64(Model.DataObject["FCURRENCYID_Id"]);
            DynamicObjectCollection entrys = Model.DataObject["FundsDownEntry"] as DynamicObjectCollection;
            InnerAccountData data;
            long contactOrgID, innerActID;
            decimal downAmount;
            string keyValue;
            foreach (DynamicObject row in entrys)
            {
                contactOrgID = Convert.ToInt64(row["FOrgId_Id"]);
                innerActID = Convert.ToInt64(row["FOrgInnerActID_Id"]);
                downAmount = Convert.ToDecimal(row["FAmount"]);
                keyValue = string.Join("_", currencyID, contactOrgID, innerActID);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(row["FOrgInnerActID"]))
                {
                    continue;
                }
                //检查透支预警
                if (!Convert.ToBoolean((row["FOrgInnerActID"] as DynamicObject)["FIsOverRemind"]))
                {
                    continue;
                }
                if (dict.ContainsKey(keyValue))
                {
                    dict[keyValue].DownAmount = dict[keyValue].DownAmount + downAmount;
                }
                else
                {
                    data = new InnerAccountData(currencyID, contactOrgID
                        , Convert.ToString((row["FOrgId"] as DynamicObject)["Name"]), innerActID
                        , Convert.ToString((row["FOrgInnerActID"] as DynamicObject)["Number"])
                        , Convert.ToInt32((row["FOrgInnerActID"] as DynamicObject)["FOverDraftType"]));
                    data.InitAmount(downAmount
                        , Convert.ToDecimal((row["FOrgInnerActID"] as DynamicObject)["FOverLimitAmt"])
                        , Convert.ToDecimal((row["FOrgInnerActID"] as DynamicObject)["FLowBalance"]));
                    dict.Add(keyValue, data);
                }
            }
            return dict;
        }

        /// <summary>
        /// 操作开始之后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            //复制分录
            if (e.Operation.Operation.Equals("CopyEntryRow"))
            {//复制分录
                // After a row copy, the current entry row loses its source bill type and number.
                int rowIndex = this.Model.GetEntryCurrentRowIndex("FFundsDownEntry");
                Model.SetValue("FSourceBillType", null, rowIndex);
                Model.SetValue("FSourceBillNo", null, rowIndex);
            }
        }


        /// <summary>
        /// 引入收款数据
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private string GetFilterBillRec(string filter)
        {
            // Builds the receipt list filter. It keeps settled or part-settled bills, in the
            // header currency if one is set. The funds org is required as both pay org and settle
            // org, and bills already linked in the entry are excluded. Example: currency 1, funds
            // org 100, linked bills 5 and 7 give "... AND FCURRENCYID=1 AND FPAYORGID=100 AND
            // FSETTLEORGID=100 AND FBILLID NOT IN (5,7)".
            StringBuilder txtFilter = new StringBuilder();
            txtFilter.Append(string.Format(" FSETTLESTATUS IN ({0},{1}) "
                , (int)SettleStatus.Settled, (int)SettleStatus.PartSettled));
            long currencyID = this.View.Model.GetBaseDataID("FCURRENCYID");
            if (currencyID > 0)
            {
                txtFilter.Append(string.Format(" AND FCURRENCYID={0} ", currencyID));
            }
            long fundOrgID = this.View.Model.GetBaseDataID("FFundsOrgID");
            if (fundOrgID > 0)
            {
                txtFilter.Append(string.Format(" AND FPAYORGID={0} AND FSETTLEORGID={0} ", fundOrgID));
            }
            else
            {
                // With no funds org the lookup is stopped by an exception carrying a localized
                // prompt to enter the funds org first.
                throw new KDException(string.Empty, ResManager.LoadKDString("请先录入资金组织的内容！", "0031140000036491", SubSystemType.FIN));
            }
            var billIDs = this.GetBillIDs("RECBILLID_ID");
            if (billIDs != null && billIDs.Count() > 0)
            {
                txtFilter.Append(string.Format(" AND FBILLID NOT IN ({0}) ", string.Join(",", billIDs)));
            }
            // Any caller filter is kept in front and joined to the built conditions with AND.
            return ObjectUtils.IsNullOrEmptyOrWhiteSpace(filter) ? txtFilter.ToString()
                : filter + " AND " + txtFilter.ToString();
        }

        private IEnumerable<long> GetBillIDs(string billIDName)
        {
            // Returns each distinct positive value of the given field across the entry rows; rows
            // holding 0 or an empty ID are left out.
            DynamicObjectCollection rows = this.View.Model.GetEntityDataObject(this.View.BusinessInfo.GetEntity(this.entryKey));
            return rows.Where(w => Convert.ToInt64(w[billIDName]) > 0).Select(s => Convert.ToInt64(s[billIDName])).Distinct();
        }
        #endregion
        #endregion

        #region 辅助方法
        protected string GetStartedOrgFilter(string listFilter)
        {
            string filter = string.Empty;
            // Orgs with a start date under the "CN" subsystem. With none, " 1 = 2 " is used, which
            // no row satisfies, so the list comes back empty. With orgs 1 and 2 the filter is
            // "FORGID in (1,2)", appended to any caller filter with AND.
            List<long> lstOrg = Kingdee.K3.FIN.ServiceHelper.CommonServiceHelper.GetOrgsWithStartDate(this.Context, "CN", "CNStartDate", 0);
            if (lstOrg.Count <= 0)
            {
                filter = " 1 = 2 ";
            }
            else
            {
                filter = string.Format("FORGID in ({0})", String.Join(",", lstOrg));
            }
            return String.IsNullOrWhiteSpace(listFilter) ? filter : listFilter + " AND " + filter;
        }
        #endregion
    }
}
