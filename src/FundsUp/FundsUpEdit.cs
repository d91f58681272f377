/*
 * Drives the edit form of the funds-up bill: it keeps each entry row's organisation, bank, account
 * and internal-account fields consistent as the user edits, and narrows the lookup lists the user
 * picks from. DataChanged is the hub: changing a row's organisation clears its bank and account
 * fields and refills a default internal account, a settlement-type change clears fields across all
 * rows, and picking a receipt bill copies its payer organisation onto the row. The
 * internal-account default is shared by DataChanged and AfterCreateNewData. The isCopyEntryRow
 * flag passes state from BeforeDoOperation to AfterCreateNewEntryRow. BeforeF7Select and
 * BeforeSetItemValueByNumber build SQL-style filter strings through GetStartedOrgFilter and
 * GetFilterBillRec.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsUp
{
    /// <summary>
    /// 资金上划单表单插件
    /// 
    /// </summary>
    [Description("资金上划单表单插件")]
    public class FundsUpEdit : ScBillEditBase
    {
        /// <summary>
        /// Set by BeforeDoOperation when the CopyEntryRow operation starts, then read and reset to
        /// false by the next AfterCreateNewEntryRow, so only the row made by that copy keeps its
        /// copied organisation and internal account.
        /// </summary>
        private bool isCopyEntryRow;

        /// <summary>
        /// 单据体赋值
        /// </summary>
        protected override void InitKeyValue()
        {
            base.InitKeyValue();
            // Assigned after the base call; ClearByType and GetBillIDs both read entryKey to reach
            // the entry rows.
            entryKey = "FFUNDSUPENTRY";
        }
        /// <summary>
        /// 预设单据状态。注意：所有后续状态变更的操作必须放在PreOpenForm事件之后，因为此方法会重置单据状态
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);

            // Checks the "SC" feature for the caller's context before the form opens.
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // An organisation change first blanks the row's bank, account and internal account, so
            // the default lookup below sees an empty internal account and can fill a new one; the
            // early return skips the other branches.
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FOrgId") && e.OldValue != e.NewValue)
            {
                ClearAboutValue(e.Row);
                //1=填入收款方帐号 简称 企业内账号缺省值 （`考虑无法带出开户银行。银行账号为集团维护，跨账套，因此简称不能带出）
                //2=如本单 收款方组织内容 与【资金组织】所有，且【企业内部账号_ID】内容 (==0的时候)为空时，需按如下逻辑缺省：
                //CN_INNERACCOUNT表 筛选：
                //筛选必须满足（FCREATEORGID=本单【资金组织】，且FUseOrgId=本单【收款方组织】，且FORGSETGROUP=跨实体，且FDOCUMENTSTATUS=已审核，且FFORBIDSTATUS=允许使用，
                //且FMAPPINGORGID=本单【收款方组织】，且FISDEFAULTINNERACCT=默认企业内部账号），
                //筛选后，若同时满足“缺省带出”条件的内容 不止1条，则取第1条，缺省带出；
                setDefaultINNERACCOUNTValue(e.Row);
                return;
            }

            #region 结算方式变更清掉之前的界面设置的值
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FSettleTypeID") && e.OldValue != e.NewValue)
            { 
                // Holds the old and/or new settlement type ids to look up in a single query; type
                // records which of them were loaded.
                List<object> settleTypeIds = new List<object>();
                //0:NeedNothing, 1:NewValue, 2:OldValue, 3:NewOldValue
                int type = 0;
                #region 获取结算方式类型
                // Example: old empty and new 5 gives type 1 and list [5]; old 5 and new empty
                // gives type 2 and [5]; old 5 and new 7 gives type 3 and [5, 7].
                if (e.OldValue == null || ObjectUtils.IsEmptyPrimaryKey(e.OldValue))
                {
                    type = 1;
                    settleTypeIds.Add(e.NewValue);
                }
                else if (e.NewValue == null || ObjectUtils.IsEmptyPrimaryKey(e.NewValue))
                {
                    type = 2;
                    settleTypeIds.Add(e.OldValue);
                }
                else
                {
                    type = 3;
                    settleTypeIds.Add(e.OldValue);
                    settleTypeIds.Add(e.NewValue);
                }
                #endregion
                
                // If none of the ids resolve to a BD_SETTLETYPE record, nothing is cleared.
                DynamicObject[] settleTypeData = SCCommonFunction.GetDynamicObjectArr(this.Context, settleTypeIds.ToArray(), "BD_SETTLETYPE");
                if (settleTypeData == null || settleTypeData.Length == 0)
                {
                    return;
                }
                switch (type)
                {
                    case 0:
                        return;
                    case 1:
                    case 2:
                        #region 根据结算方式清除值
                        // Only one id was queried for types 1 and 2, so the first record is that
                        // id's settlement type, old or new; its TYPE decides which fields
                        // ClearByType blanks.
                        var settletype = Convert.ToInt32(settleTypeData[0]["TYPE"]);
                        ClearByType(settletype);
                        #endregion
                        return;
                    case 3:
                        #region 根据结算方式清除值
                        // Both records were loaded, so the one whose Id matches the new value is
                        // chosen; its TYPE drives the clearing, not the old one's.
                        var settlecurrent = Convert.ToInt32(settleTypeData.Where(w => Convert.ToInt64(w["Id"])==Convert.ToInt64(e.NewValue)).First()["TYPE"]);
                        ClearByType(settlecurrent);
                        #endregion
                        return;
                    default:
                        return;
                }
            }
            #endregion
           
           
            #region 收款结算单变更时带出原币金额

            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FRECBILLID") && e.OldValue != e.NewValue)
            {
                // Loads the chosen receipt bill; a null result, for example when the field was
                // cleared, leaves the row unchanged.
                DynamicObject recBill = SCCommonFunction.GetDynamicObjectArr(this.Context, new object[] { e.NewValue }, "CN_BILLRECEIVABLE").FirstOrDefault();
                if (recBill != null)
                {
                    // The payer organisation is written inside BeginIniti/EndIniti, and the view
                    // refresh and internal-account default are then done here by hand instead of
                    // through the FOrgId branch, which would also blank the row's bank and
                    // accounts.
                    this.Model.BeginIniti();
                    this.Model.SetValue("FOrgId", recBill["FPAYORGID"],e.Row);
                    this.Model.EndIniti();
                    View.UpdateView("FOrgId", e.Row);
                    setDefaultINNERACCOUNTValue(e.Row);
                }
            }

            #endregion
            

        }

        /// <summary>
        /// 根据结算方式类型清除值
        /// </summary>
        /// <param name="type">结算方式类型</param>
        private void ClearByType(int type)
        {
            // Type 2 blanks the receipt bill on every row; type 3 blanks the header bank and then
            // every row's bank. Any other type leaves fieldKey empty, so no row is touched.
            int rowsCount = this.View.Model.GetEntryRowCount(entryKey);
            string fieldKey = string.Empty;
            switch (type)
            {
                case 2:
                    fieldKey = "FRECBILLID";
                    break;
                case 3:
                    this.View.Model.SetValue("FBankID", null);
                    this.View.UpdateView("FBankID");
                    fieldKey = "FEntryBankID";
                    break;
                default:
                    break;
            }
            // With no rows, or a type with no field to clear, the loop is skipped; each row is
            // cleared and refreshed on its own.
            if (rowsCount > 0 && !string.IsNullOrEmpty(fieldKey))
            {
                for (int row = 0; row < rowsCount; row++)
                {
                    this.View.Model.SetValue(fieldKey, null, row);
                    this.View.UpdateView(fieldKey, row);
                }
            }
        }

        #region 表体内部事件
        /// <summary>
        /// 清除压栈值
        /// 比如之前根据单位压栈的账户，切换单位更换账户
        /// </summary>
        private void ClearAboutValue(int row)
        {
            //银行
            this.View.Model.SetValue("FEntryBankID", 0, row);
            //账号
            this.View.Model.SetValue("FOrgAccountID", 0, row);
            //企业内账号
            this.View.Model.SetValue("FOrgInnerActID", 0, row);
        }


        /// <summary>
        /// 设置企业内账号的缺省值
        ///  2=如本单 收款方组织内容 与【资金组织】所有，且【企业内部账号_ID】内容 (==0的时候)为空时，需按逻辑缺省：
        //CN_INNERACCOUNT表 筛选：
        //筛选必须满足（FCREATEORGID=本单【资金组织】，且FUseOrgId=本单【收款方组织】，且FORGSETGROUP=跨实体，且FDOCUMENTSTATUS=已审核，且FFORBIDSTATUS=允许使用，
        //且FMAPPINGORGID=本单【收款方组织】，且FISDEFAULTINNERACCT=默认企业内部账号），
        //筛选后，若同时满足“缺省带出”条件的内容 不止1条，则取第1条，缺省带出；
        /// </summary>
        /// <param name="row">分录行列</param>
        protected void setDefaultINNERACCOUNTValue(int row)
        {

            // Reads the header funds organisation and the row's organisation and internal account;
            // all three must be checked before the lookup.
            long baseFundsOrgId = BillExtension.GetBaseDataID(this.View.Model, "FFundsOrgID");

            long baseOrgId = BillExtension.GetBaseDataID(this.View.Model, "FOrgId", row);

            long innerActID = BillExtension.GetBaseDataID(this.View.Model, "FOrgInnerActID", row);

            // Runs only when both organisations are set and the row has no internal account yet,
            // so a value the user already chose is never replaced.
            if (baseFundsOrgId > 0 && baseOrgId > 0 && innerActID <= 0)
            {
                string filter = " FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FISDEFAULTINNERACCT='1' ";
                // Example: funds org 100 and row org 200 give "... FCREATEORGID=100 AND
                // FUseOrgId=200 AND FMAPPINGORGID=200", with the row org used for both the using
                // and the mapping organisation.
                filter = string.Format("{0} AND FORGSETGROUP = '2' AND FCREATEORGID={1} AND FUseOrgId={2} AND FMAPPINGORGID={3}", filter, baseFundsOrgId, baseOrgId, baseOrgId);
                QueryBuilderParemeter queryParam = new QueryBuilderParemeter()
                {
                    FormId = "CN_INNERACCOUNT",
                    SelectItems = SelectorItemInfo.CreateItems("FID,FNumber,FCreateOrgId,FMAPPINGORGID,FUseOrgId,FOrgSetGroup,FISDEFAULTINNERACCT"),
                    FilterClauseWihtKey = filter
                };
                var allInnerAcctDos = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParam);
                // No match sets the field to null; with several matches the first row returned by
                // the query is used.
                if (allInnerAcctDos.Count == 0)
                {
                    this.View.Model.SetValue("FOrgInnerActID", null, row);
                    return;
                }
                this.View.Model.SetValue("FOrgInnerActID", allInnerAcctDos[0]["FID"], row);
            }

        }
        #endregion

        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            //获取默认扫描点
            long baseFndsOrgID = BillExtension.GetBaseDataID(this.Model, "FFundsOrgID");
            // The default scan point comes from the header funds organisation and is set on every
            // new bill, copies included.
            long scanPoint = CommonServiceHelper.GeiDefaultScanPointByOrg(this.Context, baseFndsOrgID);
            this.Model.SetValue("FScanPoint", scanPoint);
            // Copied bills keep their rows' internal accounts; other new bills get the default
            // filled on each existing entry row.
            if (this.View.OpenParameter.CreateFrom != CreateFrom.Copy)
            {
                var entity = this.View.BusinessInfo.GetEntity("FFUNDSUPENTRY");
                var entrys = this.View.Model.GetEntityDataObject(entity);
                if (entrys == null || entrys.Count <= 0)
                {
                    return;
                }
                for (int row = 0; row < entrys.Count; row++)
                {
                    setDefaultINNERACCOUNTValue(row);
                }
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Also called from AfterUpdateViewState, so the scan controls stay hidden or mandatory
            // after the view state is refreshed.
            HideScanControl();

            // Exchange rates are set only when the bill is opened as new, not when an existing
            // bill is shown.
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {//需求：2024/7/17改为按资金网来设置
                SetExchangeRate();
            }
        }

        public override void AfterUpdateViewState(System.EventArgs e)
        {
            base.AfterUpdateViewState(e);
            HideScanControl();
        }

        /// <summary>
        /// 未启用影像资料的单据不显示扫描
        /// </summary>
        private void HideScanControl()
        {
            // Reads the system-wide image setting; a null value or the text "False" in any case
            // counts as disabled.
            var useImageSystem = SystemParameterServiceHelper.GetParamter(this.Context, 0, 0, "ASC_SysParameter", "FUseImageSystem");
            if (useImageSystem == null || StringUtils.EqualsIgnoreCase(useImageSystem.ToString(), bool.FalseString))
            {
                // With images disabled, the three image toolbar items and the scan point field are
                // hidden; otherwise the scan point becomes mandatory.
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
        #region 操作插件
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);

            // Only marks the copy; AfterCreateNewEntryRow acts on the flag and clears it.
            if (e.Operation.FormOperation.Operation == "CopyEntryRow")
            {
                this.isCopyEntryRow = true;
            }
        }

        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // Fresh rows on the funds-up entry start with organisation and internal account at 0,
            // written inside BeginIniti/EndIniti and then refreshed by hand. The flag is reset
            // even for other entities, so it never lasts past one new row.
            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FFUNDSUPENTRY") && !this.isCopyEntryRow)
            {
                this.Model.BeginIniti();
                this.Model.SetValue("FOrgId", 0, e.Row);
                this.Model.SetValue("FOrgInnerActID", 0, e.Row);
                this.Model.EndIniti();
                this.View.UpdateView("FOrgId", e.Row);
                this.View.UpdateView("FOrgInnerActID", e.Row);
            }
            this.isCopyEntryRow = false;
        }

        public override void AfterCopyRow(AfterCopyRowEventArgs e)
        {
            base.AfterCopyRow(e);
            if (StringUtils.EqualsIgnoreCase(e.EntityKey, "FFUNDSUPENTRY"))
            {
                var entity = this.View.BusinessInfo.GetEntity("FFUNDSUPENTRY");
                // Re-raises the data-changed rules of the account field on the copied row, so
                // values that depend on the account are worked out again for it.
                View.RuleContainer.RaiseDataChanged("FOrgAccountID", this.View.Model.GetEntityDataObject(entity, e.NewRow), new BOSActionExecuteContext(this.View));
            }
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FOrgAccountID"))
            {
                // When the row has a bank, the account list is narrowed to that bank; account type
                // '0' is always added.
                long bankID = BillExtension.GetBaseDataID(this.View.Model, "FEntryBankID", e.Row);
                if (bankID > 0)
                {//过滤出对应的银行下账号
                    e.ListFilterParameter.Filter = StringUtils.JoinFilterString(e.ListFilterParameter.Filter, string.Format(" FBANKID={0} ", bankID), "AND");
                }
                //账号类型为账户
                string accountTypeWhere = " FACCOUNTTYPE='0'   ";
                // The account-type clause is added as is when no filter exists yet, otherwise
                // joined with AND.
                e.ListFilterParameter.Filter += e.ListFilterParameter.Filter.IsNullOrEmptyOrWhiteSpace() ? accountTypeWhere : " AND " + accountTypeWhere;

            }
            else if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FFundsOrgID"))
            {
                // The funds organisation must be both in the user's permitted organisations and
                // among those with cashier started.
                e.ListFilterParameter.Filter = GetStartedOrgFilter(
                      StringUtils.JoinFilterString(e.ListFilterParameter.Filter, OrgsWithPermission(), "AND")
                    );
            }
            else if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FOrgId"))
            {
                // Row organisations only need to have cashier started; no permission filter is
                // added here.
                e.ListFilterParameter.Filter = GetStartedOrgFilter(e.ListFilterParameter.Filter);
            }
            else if (e.FieldKey.ToUpperInvariant().Equals("FBANKACTID"))
            {
                //账号类型为账户
                string accountTypeWhere = " FACCOUNTTYPE='0'   ";
                e.ListFilterParameter.Filter += e.ListFilterParameter.Filter.IsNullOrEmptyOrWhiteSpace() ? accountTypeWhere : " AND " + accountTypeWhere;
            }
            else if (e.FieldKey.ToUpperInvariant().Equals("FSETTLETYPEID"))
            {
                //结算方式的结算类别【费用和结果类】的内容不能选择

                string settleTypeWhere = " FSETTLECATEGORY NOT IN (19,20 )  ";
                // Settlement categories 19 and 20 are removed from the pick list.
                e.ListFilterParameter.Filter += e.ListFilterParameter.Filter.IsNullOrEmptyOrWhiteSpace() ? settleTypeWhere : " AND " + settleTypeWhere;
            }
            //收款结算单过滤
            else if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FRECBILLID"))
            {
                // Can throw when the row has no organisation; see GetFilterBillRec.
                e.ListFilterParameter.Filter = GetFilterBillRec(e.ListFilterParameter.Filter, e.Row);

            }

        }
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            // Applies the same organisation filters as BeforeF7Select, so a typed number is
            // checked against the same list the lookup would show.
            if (StringUtils.EqualsIgnoreCase(e.BaseDataFieldKey, "FFundsOrgID"))
            {
                e.Filter = GetStartedOrgFilter(
                        StringUtils.JoinFilterString(e.Filter, OrgsWithPermission(), "AND")
                        );
            }
            else if (StringUtils.EqualsIgnoreCase(e.BaseDataFieldKey, "FOrgId"))
            {
                e.Filter = GetStartedOrgFilter(e.Filter);
            }
        }
         /// <summary>
        /// 过滤收款结算单
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="row"></param>
        /// <returns></returns>
         private string GetFilterBillRec(string filter, int row)
         {
             // Only receipt bills with settle status 0 or 4 are offered, and when the bill has a
             // currency they must match it.
             StringBuilder filterBuilder = new StringBuilder();
             //核销状态
             filterBuilder.Append(string.Format(" FSETTLESTATUS IN ({0},{1}) ", 0, 4));
             //过滤与本单的币别
             var baseCurrencyId = BillExtension.GetBaseDataID(this.View.Model, "FCURRENCYID");
             if (baseCurrencyId > 0)
             {
                 filterBuilder.Append(string.Format(" AND FCURRENCYID={0} ", baseCurrencyId));
             }
             //过滤单位为本行的单位
             var baseOrgId = BillExtension.GetBaseDataID(this.View.Model, "FOrgId", row);
              if (baseOrgId > 0)
             {
                 // The same row organisation must be both the payer and the settlement
                 // organisation of the receipt bill.
                 filterBuilder.Append(string.Format(" AND FPAYORGID={0} AND FSETTLEORGID={0} ", baseOrgId));
             }
              else
              {
                  // Without a row organisation no list is shown; the user is told to enter the
                  // organisation first.
                  throw new KDException("", ResManager.LoadKDString("请先录入单位的内容！", "0031140000036507", SubSystemType.FIN));
              }
             //过滤已被其他资金上划单引用的单据，其他单据不允许重复选择
             var recIds = GetBillIDs("RECBILLID_ID");
             if (recIds != null && recIds.Count() > 0)
             {
                 filterBuilder.Append(string.Format(" AND FBILLID NOT IN ({0}) ", string.Join(",", recIds)));
             }
             // An existing filter is kept and joined with AND; otherwise the built clause is used
             // on its own.
             return filter.IsNullOrEmptyOrWhiteSpace() ? filterBuilder.ToString() : filter + " AND " + filterBuilder.ToString();
         }

        /// <summary>
        /// 获取单据ID集合
        /// </summary>
        /// <param name="billIDName">ID字段标识标识</param>
        /// <returns></returns>
        private IEnumerable<long> GetBillIDs(string billIDName)
        {
            // Collects the distinct positive ids held in the given field across all entry rows;
            // rows with 0 are skipped.
            DynamicObjectCollection entityObjs = this.View.Model.GetEntityDataObject(this.View.BusinessInfo.GetEntity(entryKey));
            return (from w in entityObjs
                    where Convert.ToInt64(w[billIDName]) > 0
                    select Convert.ToInt64(w[billIDName])).Distinct();
        }
        #endregion

        /// <summary>
        /// 获取已启用出纳的组织过滤条件
        /// </summary>
        /// <param name="listFilter"></param>
        /// <returns></returns>
        protected string GetStartedOrgFilter(string listFilter)
        {
            string strFilter = string.Empty;
            // Finds the organisations whose cashier module has a start date.
            List<long> orgsList = CommonServiceHelper.GetOrgsWithStartDate(this.Context, "CN", "CNStartDate");
            // 无已启用组织，则过滤组织为空
            if (orgsList.Count <= 0)
                strFilter = " 1 = 2 ";
            else
                strFilter = string.Format("FORGID in ({0})", string.Join(",", orgsList));
            // Example: orgs [1, 2] with no incoming filter give "FORGID in (1,2)"; otherwise the
            // result is "listFilter AND FORGID in (1,2)".
            if (string.IsNullOrWhiteSpace(listFilter))
            {
                return strFilter;
            }
            return listFilter + " AND " + strFilter;
        }

    }
}
