/*
 * Hides the image toolbar buttons of the list unless the image system parameter is on, and checks
 * again after every data bind and view-state update; before the form opens it runs a feature check
 * for "SC". Two private helpers form a pipeline: GetAllBillEntryData queries entry rows with
 * organization and inner-account fields for the selected bills, and CreateInnerAccountDictData
 * groups those rows by currency, organization and inner account, summing the amounts.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.SC.Common.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.VerificationHelper.Verifiers;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown
{
    /// <summary>
    /// 资金下拨单列表插件
    /// </summary>
    [Description("资金下拨单列表插件")]
    public class FundsDownList:AbstractListPlugIn
    {
        /// <summary>
        /// 可以开发授权检验
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            FeatureVerifier.CheckFeature(e.Context, "SC");
        }
        #region 影像扩展
        /// <summary>
        /// 数据绑定事件
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            this.HideScanControl();
        }

        public override void AfterUpdateViewState(EventArgs e)
        {
            base.AfterUpdateViewState(e);
            // Both events call the same check, so the buttons stay hidden after later refreshes;
            // nothing here ever makes them visible again.
            this.HideScanControl();
        }

        /// <summary>
        /// 隐藏上传和影像按钮
        /// </summary>
        private void HideScanControl()
        {
            // The parameter is read at the global level with zero IDs; a null value counts as off,
            // as does any text equal to "False" ignoring case, while "True" leaves the buttons as
            // they are.
            object value = SystemParameterServiceHelper.GetParamter(this.Context, 0L, 0L, "ASC_SysParameter", "FUseImageSystem", 0L);
            if (value == null || StringUtils.EqualsIgnoreCase(value.ToString(), false.ToString()))
            {
                this.View.GetMainBarItem("tbViewImage").Visible = false;
                this.View.GetMainBarItem("tbBtnCover").Visible = false;
                this.View.GetMainBarItem("tbBtnCoverView").Visible = false;
            }
        }
        #endregion

        #region 开发说明二期
        /// <summary>
        /// 获取所有单据的所有分录数据
        /// KSQL_SEQ,KSQL_USERID,FID,FSEQ,FORGID,FORGID.FNAME,
        /// FORGINNERACTID,FORGINNERACTID.FNUMBER,FORGINNERACTID.FOVERDRAFTTYPE,
        /// FORGINNERACTID.FOVERLIMITAMT,FORGINNERACTID.FLOWBALANCE,
        /// FORGINNERACTID.FISOVERREMIND,FCURRENCYID,FAMOUNT
        /// </summary>
        /// <returns></returns>
        private DynamicObjectCollection GetAllBillEntryData()
        {
            StringBuilder fids = new StringBuilder();
            foreach (var selectedRow in this.ListView.SelectedRowsInfo)
            {
                fids.Append(Convert.ToInt64(selectedRow.PrimaryKeyValue));
                fids.Append(",");
            }
            // An empty selection returns an empty collection without querying, so a filter of the
            // form FID in () is never built.
            if (fids.Length == 0)
            {
                return new DynamicObjectCollection();
            }
            // Each ID is followed by a comma, so the last one is dropped: IDs 101 and 205 give
            // "101,205," then "101,205", and the filter " FID in (101,205) ".
            fids.Remove(fids.Length - 1, 1);
            string filterString = string.Format(" FID in ({0}) ", fids.ToString());
            QueryBuilderParemeter para = new QueryBuilderParemeter()
            {
                FormId = this.View.BillBusinessInfo.GetForm().Id,
                SelectItems = SelectorItemInfo.CreateItems(@"FCURRENCYID,FORGID,FORGID.FNAME,FORGINNERACTID,
                        FORGINNERACTID.FNUMBER,FORGINNERACTID.FOVERDRAFTTYPE,
                        FORGINNERACTID.FOVERLIMITAMT,FORGINNERACTID.FLOWBALANCE,
                        FORGINNERACTID.FISOVERREMIND,FAMOUNT"),
                FilterClauseWihtKey = filterString
            };
            return QueryServiceHelper.GetDynamicObjectCollection(this.Context, para);
        }

        /// <summary>
        /// 从单据数据中创建内部账户数据字典集合
        /// </summary>
        /// <param name="fundsDownEntry"></param>
        /// <returns></returns>
        private Dictionary<string, InnerAccountData> CreateInnerAccountDictData(DynamicObjectCollection fundsDownEntry)
        {
            Dictionary<string, InnerAccountData> innerAccountDict = new Dictionary<string, InnerAccountData>();
            foreach(var row in fundsDownEntry)
            {
                long currencyId = Convert.ToInt64(row["FCURRENCYID"]);
                long organizationId = Convert.ToInt64(row["FORGID"]);
                long innerAccountId = Convert.ToInt64(row["FORGINNERACTID"]);
                decimal downAmount = Convert.ToDecimal(row["FAMOUNT"]);
                // The key joins the currency, organization and inner account IDs, so 1, 100 and
                // 200 give "1_100_200", and rows sharing all three merge into one entry.
                string key = string.Join("_", currencyId, organizationId, innerAccountId);

                // Rows whose inner account does not have the over-limit reminder set are dropped
                // before grouping, so such accounts never appear in the result.
                bool isOverRemind = Convert.ToBoolean(row["FORGINNERACTID_FISOVERREMIND"]);
                if (!isOverRemind)
                    continue;

                if(innerAccountDict.ContainsKey(key))
                {
                    // A repeated key only adds the amount: rows of 500 and 300 for the same key
                    // end with DownAmount 800, while the overdraft type, limit and balance stay as
                    // taken from the first row.
                    innerAccountDict[key].DownAmount = innerAccountDict[key].DownAmount + downAmount;
                }
                else
                {
                    // Nested query fields are read under underscore names, so
                    // FORGINNERACTID.FNUMBER arrives as FORGINNERACTID_FNUMBER.
                    InnerAccountData accountData = new InnerAccountData(currencyId, organizationId, Convert.ToString(row["FORGID_FNAME"]), innerAccountId, Convert.ToString(row["FORGINNERACTID_FNUMBER"]), Convert.ToInt32(row["FORGINNERACTID_FOVERDRAFTTYPE"]));
                    accountData.InitAmount(downAmount, Convert.ToDecimal(row["FORGINNERACTID_FOVERLIMITAMT"]), Convert.ToDecimal(row["FORGINNERACTID_FLOWBALANCE"]));
                    innerAccountDict.Add(key, accountData);
                }
            }
            return innerAccountDict;
        }
        #endregion
    }
}
