/*
 * Handles two toolbar actions on the funds transfer bill list. The repayment action checks view
 * permission on the transfer repayment form. It then opens that form's list in a floating window,
 * limited through a join on T_SC_TRANSFERREPAY_LK to repayments linked to the selected bills when
 * any are selected. The interest action opens the SC_InterestCalcParams dialog modally; its
 * callback reloads each selected bill, checks it against the returned end date, computes and
 * rounds interest, appends an interest entry and saves the bill. Messages for all bills collect in
 * the shared sb builder, which the callback clears first and shows once at the end.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.FIN.SC.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsTransfer
{
    [Description("资金调拨单列表插件")]
    public class FundsTransferList:AbstractListPlugIn
    {
        /// <summary>
        /// Used only by the interest callback, which clears it before use; it gets one line for
        /// each bill that is skipped or processed.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            if (e.BarItemKey.Equals("tbDetailRepayment"))
            {
                BusinessObject oPermissionObject = new BusinessObject();
                oPermissionObject.Id = "SC_TransferRepay";
                oPermissionObject.SubSystemId = this.View.OpenParameter.SubSystemId;
                oPermissionObject.PermissionControl = 1;
                // Checks the current user's function permission on SC_TransferRepay for the
                // permission item id passed here; a failed check stops before any form opens.
                PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(this.Context, oPermissionObject, "6e44119a58cb4a8e86f6c385e14a17ad");
                if (!result.Passed)
                {
                    this.View.ShowWarnningMessage(ResManager.LoadKDString("当前用户没有调拨还款单的查看权限！", "0031140000018662", SubSystemType.FI), ResManager.LoadKDString("打开调拨还款单列表失败", "0031140000018663", SubSystemType.FI));
                    return;
                }
 
                // A new PageId each time opens a new list page, and organisation isolation is off
                // so repayments of any organisation can be listed.
                ListShowParameter param = new ListShowParameter
                {    
                    PageId = Guid.NewGuid().ToString(),
                    FormId = "SC_TransferRepay",
                    IsIsolationOrg = false, //不开启组织隔离
                };

                param.OpenStyle.ShowType = ShowType.Floating;
               
                //明细选中调拨单，打开调拨还款单列表，则显示选中调拨单的明细还款
                string[] pks = this.ListView.SelectedRowsInfo.GetPrimaryKeyValues();
                if (pks.Length > 0)
                {
                    // Each primary key is parsed as a long, so only digits reach the SQL text, and
                    // a key that fails parsing becomes 0; keys "101" and "102" give "101,102".
                    string ids = string.Join(",", pks.Select(pk => { long id; return long.TryParse(pk, out id) ? id.ToString() : "0"; }));
                    // Inner-joins the list's FID to the distinct FID values of link rows whose
                    // source bill id is one of the selected keys, so only repayments linked to
                    // those bills appear; with nothing selected no join is added and the full list
                    // opens.
                    param.ExtJoinTables.Add(new ExtJoinTableDescription
                    {
                        FieldName = "FID",
                        JoinOption = QueryBuilderParemeter.JoinOption.InnerJoin,
                        ScourceKey = "FID",
                        TableName= string.Format("select distinct FID from T_SC_TRANSFERREPAY_LK where FSBILLID in ({0})",ids),
                        TableNameAs = "Tmp"
                    }); 
                }
                this.View.ShowForm(param);

            }
            if (e.BarItemKey.Equals("tbCalcInterest"))
            {
                // With no selected bill there is nothing to compute, so the dialog is not opened.
                if (this.ListView.SelectedRowsInfo.Count == 0)
                    return;
                DynamicFormShowParameter showPara = new DynamicFormShowParameter();
                showPara.FormId = "SC_InterestCalcParams";
                showPara.SyncCallBackAction = true;
                showPara.ParentPageId = this.View.PageId;
                showPara.PageId = Guid.NewGuid().ToString();
                showPara.OpenStyle.ShowType = ShowType.Modal;
                showPara.CreateWebParams();
                // The dialog reads this Context to get the system date for its default last end
                // date; no FBillNo is passed, so the dialog hides the bill and start date fields.
                showPara.CustomComplexParams.Add("Context", this.Context);
                // The callback runs after the dialog closes and reads only FEndDate from the
                // returned dictionary.
                this.View.ShowForm(showPara, CallbackFromInterestCalcParams);
            } 
        }

        /// <summary>
        /// For each selected row it reloads the full bill and skips it with a message when the end
        /// date is not after LastEndDate, when the bill status is not C, or when the interest
        /// calculation reports an error. Interest covers the day after LastEndDate through the end
        /// date, so a last end day D and end date E give the span D+1 to E.
        /// </summary>
        protected void CallbackFromInterestCalcParams(FormResult result)
        {           
            int count = this.ListView.SelectedRowsInfo.Count;
            sb.Clear();
            DateTime curDate = TimeServiceHelper.GetSystemDateTime(this.Context);
            for (int i = 0; i < count; i++)
            {
                DynamicObject currentRow = BusinessDataServiceHelper.LoadSingle(this.Context, this.ListView.SelectedRowsInfo[i].PrimaryKeyValue, this.View.BillBusinessInfo.GetDynamicObjectType());
                // If the dialog closes without returning a dictionary, as its cancel path does,
                // the cast gives null and every bill is passed over without a message.
                var callRetData = result.ReturnData as Dictionary<string, object>;
                if (callRetData != null)
                {
                    DateTime tmpLastEndDate = (DateTime)currentRow["LastEndDate"];
                    DateTime tmpEndDate = (DateTime)callRetData["FEndDate"];
                    // Equal dates are also rejected, because the period starts the day after
                    // LastEndDate and would then be empty.
                    if (tmpLastEndDate.CompareTo(tmpEndDate) >= 0)
                    {
                        sb.AppendLine(string.Format(ResManager.LoadKDString("资金调拨单{0}，利息计算终止时间{1} 必须大于上次结息日{2}！", "0031140000023836", SubSystemType.FI), Convert.ToString(currentRow["BillNo"]), callRetData["FEndDate"], tmpLastEndDate));
                        continue;
                    }
                    if (Convert.ToString(currentRow["DocumentStatus"]) != "C")
                    {
                        sb.AppendLine(string.Format(ResManager.LoadKDString("资金调拨单{0},单据状态未审核不能计息计算！", "0031140000023837", SubSystemType.FI), Convert.ToString(currentRow["BillNo"])));
                        continue;
                    }
                    string errInfo = string.Empty;
                    // A non-empty errInfo means the calculation failed for this bill; its text
                    // goes into the summary and the bill is left unchanged.
                    decimal interestAmt = SCCommonFunction.CalculateInterest(this.Context, tmpLastEndDate.AddDays(1), tmpEndDate, currentRow, out errInfo);
                    if (!ObjectUtils.IsNullOrEmpty(errInfo))
                    {
                        sb.AppendLine(errInfo);
                        continue;
                    }
                    //币别精度 
                    BOSEnums.Enu_RoundType roundType = BOSEnums.Enu_RoundType.Round;
                    DynamicObjectCollection cyDatas = CommonServiceHelper.GetCurrencyData(this.Context, Convert.ToInt64(currentRow["FCURRENCYID_ID"]));
                    // Falls back to the Round type at 2 decimals when no currency data is found
                    // for the bill's currency.
                    int amountDigits = 2;
                    if (cyDatas != null && cyDatas.Count > 0)
                    {
                        roundType = (BOSEnums.Enu_RoundType)Convert.ToInt32(cyDatas[0]["FROUNDTYPE"]);
                        amountDigits = Convert.ToInt32(cyDatas[0]["FAMOUNTDIGITS"]);
                    }
                    // Rounds to the currency's digits and rounding type before the amount is
                    // compared, stored and reported.
                    interestAmt = FieldFormatterUtil.MathRound(interestAmt, roundType, amountDigits);
                    // Only a positive amount changes and saves the bill; a zero or negative amount
                    // still gets a summary line below, but LastEndDate stays as it was.
                    if (interestAmt > 0)
                    {
                        // Reads this bill's repayment and interest totals by FID through a query,
                        // and the new interest is added to the totals it returns.
                        QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
                        queryBuilderParemeter.FormId = "SC_FundsTransf";
                        queryBuilderParemeter.SelectItems = SelectorItemInfo.CreateItems("FRepayCount,FRepayAmount,FOwedAmount,FInterestAmount,FRepaidInterest,FOwedInterest");
                        queryBuilderParemeter.FilterClauseWihtKey = "FID=" + currentRow["ID"].ToString();
                        DynamicObjectCollection statisticData = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryBuilderParemeter);
                        if(statisticData.Count>0)
                        {
                            currentRow["RepayCount"] = Convert.ToInt32(statisticData[0]["FRepayCount"]);
                            currentRow["FRepayAmount"] = Convert.ToDecimal(statisticData[0]["FRepayAmount"]);
                            currentRow["OwedAmount"] = Convert.ToDecimal(statisticData[0]["FOwedAmount"]);
                            currentRow["RepaidInterest"] = Convert.ToDecimal(statisticData[0]["FRepaidInterest"]);
                            // Total interest and owed interest both grow by the new amount, while
                            // the repaid figures are copied over unchanged.
                            currentRow["InterestAmount"] = interestAmt + Convert.ToDecimal(statisticData[0]["FInterestAmount"]);
                            currentRow["OwedInterest"] = interestAmt + Convert.ToDecimal(statisticData[0]["FOwedInterest"]);
                        }
                        // Moving LastEndDate to the end date makes the next run start on the
                        // following day, and the earlier check then rejects any end date up to
                        // this one.
                        currentRow["LastEndDate"] = tmpEndDate;
                        DynamicObjectCollection interestEntries = currentRow["FUNDSINTERESTFENTRY"] as DynamicObjectCollection;
                        DynamicObject row = interestEntries.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;
                        // Seq continues from the current entry count, so three existing rows give
                        // 4.
                        row["Seq"] = interestEntries.Count() + 1;
                        row["CalcDate"] = curDate.Date;
                        row["StartDate"] = tmpLastEndDate.AddDays(1);
                        row["FinishDate"] = tmpEndDate;
                        row["DetailInterestAmt"] = interestAmt;
                        // Local-currency interest is the amount times the bill's exchange rate, so
                        // 100 at a rate of 7 gives 700.
                        row["MainDetailInterest"] = interestAmt * Convert.ToDecimal(currentRow["FEXCHANGERATE"]);
                        interestEntries.Add(row);
                        BusinessDataServiceHelper.Save(this.Context, currentRow);
                    }
                    // The summary line is written for each bill that passed the checks, with the
                    // amount in N2 format even when it is zero.
                    sb.AppendLine(string.Format(ResManager.LoadKDString("资金调拨单{0}，开始日期{1}，终止日期{2}，利息金额{3:N2}", "0031140000023838", SubSystemType.FI),
                        new object[] { Convert.ToString(currentRow["BillNo"]), tmpLastEndDate.AddDays(1), callRetData["FEndDate"], interestAmt }));

                }
            }
            // Shows all collected messages in one warning, and only when at least one line was
            // written.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sb.ToString()))
                this.View.ShowWarnningMessage(sb.ToString());
        }
    }
}
