/*
 * Drives the edit form of an internal account opening bill, keyed on the paying organization field
 * FPAYORGID. Lookups and typed numbers for that field and for FFundsOrgID are narrowed by filters
 * built from cash-management organizations that have a start date, minus those with a
 * close-account record or finished initialization. When the paying organization is set or changed,
 * it is copied into FOrgId on the header and on new entry rows, the bill date moves to the day
 * before that organization's cash start date, and the account on every entry row is cleared.
 * Changing the currency recomputes that row's exchange rate from the bill date.
 */
using Kingdee.BOS;
using Kingdee.BOS.BusinessEntity.EntityElement;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.FIN.SC.Common.Core.Models;
using Kingdee.K3.FIN.SC.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.InnerAcctInit
{
    [Description("资金内部账户期初单据插件")]
    public class InnerAcctInitEdit : ScBillEditBase
    {
        /// <summary>
        /// Key of the paying organization field; FilterOrgIDs also uses it as the column name when
        /// reading close-account rows.
        /// </summary>
        private const string FPAYORGID = "FPAYORGID";
        private bool isAddNew { get; set; }

        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            FeatureVerifier.CheckFeature(e.Context, EnumSCVerifyConst.SC);
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Makes FPAYORGID the organization field key held by the base class, after the base
            // initialization has run.
            this.OrgFieldKey = FPAYORGID;
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // Lookup dialogs here and number entry in BeforeSetItemValueByNumber apply the same
            // two filters, so a value typed by number is limited to the same organizations as the
            // list.
            switch (e.FieldKey)
            {
                case FPAYORGID:
                    e.ListFilterParameter.Filter = this.GetFilterForOrg(e.ListFilterParameter.Filter);
                    break;
                case "FFundsOrgID":
                    e.ListFilterParameter.Filter = this.GetFilterForFFundOrg(e.ListFilterParameter.Filter);
                    break;

            }
        }

        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            switch (e.BaseDataFieldKey)
            {
                case FPAYORGID:
                    e.Filter = this.GetFilterForOrg(e.Filter);
                    break;
                case "FFundsOrgID":
                    e.Filter = this.GetFilterForFFundOrg(e.Filter);
                    break;
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            this.SetDateTime();
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            long payOrgID = this.View.Model.GetBaseDataID(FPAYORGID);
            // With no paying organization yet, nothing is copied and isAddNew stays unset.
            if (payOrgID == 0)
            {
                return;
            }
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                this.isAddNew = true;
            }
            this.View.Model.SetValue("FOrgId", payOrgID);
            this.View.UpdateView("FOrgId");
        }

        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            base.AfterCreateNewEntryRow(e);
            // The header paying organization is written to the entry's current row, even when it
            // is 0.
            int currentRow = this.Model.GetEntryCurrentRowIndex(e.Entity.Key);
            long payOrgID = this.View.Model.GetBaseDataID(FPAYORGID);
            this.View.Model.SetValue("FOrgId", payOrgID, currentRow);
            this.View.UpdateView("FOrgId", currentRow);
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // A currency change first recalculates the row's rate, then applies the rate-control
            // parameter of the organization held in orgFieldKey.
            if (e.Field.Key.Equals(FCURRENCYID))
            {
                this.SetExchangeRate(e.Row, Convert.ToInt64(e.NewValue));
                this.ControlExchangeRateByPara(this.Model.GetBaseDataID(this.orgFieldKey), FEXCHANGERATE);
            }
            // Changing the paying organization re-derives the date from its cash start date and
            // clears the account on every entry row.
            if (e.Field.Key.EqualsIgnoreCase(FPAYORGID))
            {
                this.SetDateTime();
                this.SetAccountName();
            }
        }

        #region Private Function

        /// <summary>
        /// Fills FEXCHANGERATE on the given row; nothing changes if either id is 0 or negative, or
        /// FDate is empty. Example: FMAINBOOKID id 1 and currency 1 give rate 1 with no service
        /// call; currency 7 with a date asks for the business rate from 7 to 1 under the header
        /// exchange type.
        /// </summary>
        protected void SetExchangeRate(int row, long sourceCurrencyId)
        {
            long mainBookID = this.View.Model.GetBaseDataID(FMAINBOOKID);
            long exchangeTypeID = this.View.Model.GetBaseDataID(FEXCHANGETYPE);
            if (mainBookID <= 0 || sourceCurrencyId <= 0)
            {
                return;
            }
            if (mainBookID == sourceCurrencyId)
            {
                this.View.Model.SetValue(FEXCHANGERATE, 1, row);
                return;
            }
            var date = this.View.Model.GetValue(FDate) as DateTime?;
            if (date.HasValue)
            {
                if (date.HasValue)
                {
                    decimal rate = CommonServiceHelper.GetExchangeBusRate(this.Context, sourceCurrencyId, mainBookID, exchangeTypeID, date.Value);
                    this.View.Model.SetValue(FEXCHANGERATE, rate, row);
                }
            }
        }

        /// <summary>
        /// 根据所属组织改变，带出账户名称。
        /// </summary>
        private void SetAccountName()
        {
            // Sets FORGINNERACTID to null on every row of FINNERACTINITENTITY, then refreshes the
            // grid once; with no rows only the refresh runs.
            for (int row = 0; row < this.Model.GetEntryRowCount("FINNERACTINITENTITY"); row++)
            {
                this.View.Model.SetValue("FORGINNERACTID", null, row);
            }
            this.View.UpdateView("FINNERACTINITENTITY");
        }

        /// <summary>
        /// 设置日期
        /// </summary>
        private void SetDateTime()
        {
            long orgId = this.Model.GetBaseDataID(FPAYORGID);
            // Reads the CN start date parameter for the paying organization with account id 0; a
            // blank value leaves FDate alone.
            string startDate = CommonServiceHelper.GetParamterByCtgOrgAcct(this.Context, EnumCtgType.CN, 0L, orgId, EnumSCParameters.CNStartDate);
            if (startDate.IsNullOrEmptyOrWhiteSpace())
            {
                return;
            }
            string strDate = this.Model.DataObject.GetValue<string>("FDate", string.Empty).ToString();
            // Case-insensitive text comparison of the parameter and FDate's stored text, so the
            // early return happens only when both texts match exactly.
            if (startDate.EqualsIgnoreCase(strDate))
            {
                return;
            }
            // Otherwise FDate becomes the day before the start date, e.g. a start on the 1st of a
            // month gives the previous month's last day; Convert.ToDateTime throws on text that is
            // not a date.
            this.Model.SetValue("FDate", Convert.ToDateTime(startDate).AddDays(-1));
            this.View.UpdateView("FDate");
        }

        private string GetFilterForOrg(string strSrcFilter)
        {
            // orgIds is null when no organization has a cash start date.
            List<long> orgIds = GetRightOrgIds();
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgIds) || orgIds.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(strSrcFilter))
                {
                    // 1 = 2 is always false, so the lookup shows no organizations rather than all
                    // of them.
                    return " 1 = 2 ";
                }

                return string.Format("{0} AND 1 = 2 ", strSrcFilter);
            }
            if (string.IsNullOrWhiteSpace(strSrcFilter))
            {
                // Example: ids 101 and 102 with no source filter give " FOrgId in (101,102) ";
                // with source filter F, "F AND FOrgId in (101,102) ".
                return string.Format(" FOrgId in ({0}) ", string.Join(",", orgIds));

            }
            else
            {
                return string.Format("{0} AND FOrgId in ({1}) ", strSrcFilter, string.Join(",", orgIds));
            }
        }


        private string GetFilterForFFundOrg(string strSrcFilter)
        {
            // Starts from organizations with a CN start date and keeps those where IsEndInit is
            // false, calling the service once per organization.
            List<long> orgIds = CommonServiceHelper.GetOrgsWithStartDate(this.Context, EnumCtgType.CN, EnumSCParameters.CNStartDate, 0);
            List<long> notEndInitOrgIds=new List<long>();
            foreach (var orgid in orgIds)
            {
                if (!CommonServiceHelper.IsEndInit(this.Context, EnumCtgType.CN, orgid))
                {
                    notEndInitOrgIds.Add(orgid);
                }
            }
            // With no candidates the always-false 1=2 is returned, appended to any existing
            // filter.
            if (notEndInitOrgIds.Count <= 0)
            {
                if (!string.IsNullOrWhiteSpace(strSrcFilter))
                {
                    return strSrcFilter + " AND 1=2 ";
                }
                return " 1=2 ";
            }
            string strFilter = string.IsNullOrWhiteSpace(strSrcFilter)
                               ? string.Format(" FORGID IN ({0}) ", string.Join(",", notEndInitOrgIds))
                               : string.Format("{0} AND FORGID IN ({1}) ", strSrcFilter, string.Join(",", notEndInitOrgIds));
            return strFilter;
        }

        private List<long> GetRightOrgIds()
        {
            // Organizations with a cash start date, minus those FilterOrgIDs drops; a null list is
            // returned unfiltered.
            List<long> orgIds = GetStartCNOrgs();
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgIds))
            {
                FilterOrgIDs(ref orgIds);
            }

            return orgIds;
        }

        private List<long> rightOrgs = new List<long>();

        private void FilterOrgIDs(ref List<long> orgIds)
        {
            // Removes in place every id found in the latest close-account rows; if the service
            // returns no rows, the list is unchanged.
            DynamicObjectCollection dycCloseAcctDate = CommonServiceHelper.GetCNLatestCloseAcctDate(this.Context, orgIds);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dycCloseAcctDate) || dycCloseAcctDate.Count == 0)
            {
                return;
            }

            long orgId = 0;
            foreach (DynamicObject org in dycCloseAcctDate)
            {
                orgId = Convert.ToInt64(org[FPAYORGID]);
                if (orgIds.Contains(orgId))
                {
                    // Remove deletes one occurrence, which is enough because GetStartCNOrgs
                    // already removed duplicates.
                    orgIds.Remove(orgId);
                }
            }
        }

        private List<long> GetStartCNOrgs()
        {
            DynamicObjectCollection dycOrgs = CommonServiceHelper.GetOrgInfo(this.Context, EnumCtgType.CN);
            // Keeps only rows with a non-empty FSTARTDATE; converting it to DateTime throws on
            // text that is not a date.
            var startCNOrgs = dycOrgs.Where(org => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(org["FSTARTDATE"])).Select(org => new
            {
                FORGID = org["FORGID"],
                FSTARTDATE = Convert.ToDateTime(org["FSTARTDATE"])
            }).ToList();

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(startCNOrgs) || startCNOrgs.Count == 0)
            {
                // Returns null rather than an empty list; GetRightOrgIds and GetFilterForOrg check
                // for that.
                return null;
            }
            List<long> idList = new List<long>();
            foreach (var startCNOrg in startCNOrgs)
            {
                // Keeps the first occurrence of each id, in the order the service returned them.
                if (!idList.Contains(Convert.ToInt64(startCNOrg.FORGID)))
                {
                    idList.Add(Convert.ToInt64(startCNOrg.FORGID));
                }
            }
            return idList;
        }

        private void dealWithPayorg()
        {
            long payOrgId = this.View.Model.GetBaseDataID("FOrgId");
            if (rightOrgs.Contains(payOrgId))
            {
                return;
            }
            this.View.Model.SetValue("FOrgId", 0);
            this.View.UpdateView("FOrgId", 0);
        }
        #endregion
    }
}
