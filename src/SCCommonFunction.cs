/*
 * Computes interest on fund-transfer bills and credit bills and builds interest bills from the
 * results. Rates are held as a date-to-rate map whose keys split the period into segments. Grants
 * and repayments are grouped by date, and a day-by-day walk adds each day's balance above the free
 * amount into balance-day totals for each segment. CalculateInterest does this for one transfer
 * bill and returns a rounded amount. AccruedInterest does it for each credit bill, builds interest
 * bills with GenerateBorrowInterest and saves them in one call; each segment's interest is
 * balance-days × rate / 100 / day basis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Validation;
using System.Data;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.K3.FIN.SC.Common.Core;

namespace Kingdee.K3.FIN.SC.Business.PlugIn
{
    /// <summary>
    /// 预提利息
    /// </summary>
    public class SCCommonFunction
    {

        /// <summary>
        /// Loads the bills of form strFormId whose primary keys are in pkIds, building them with
        /// the entity type read from that form's metadata.
        /// </summary>
        public static DynamicObject[] GetDynamicObjectArr(Context ctx, object[] pkIds, string strFormId)
        {
            var formMetadata = MetaDataServiceHelper.GetFormMetaData(ctx, strFormId);
            return BusinessDataServiceHelper.Load(ctx, pkIds, formMetadata.BusinessInfo.GetDynamicObjectType());
        }
 

        /// <summary>
        /// 计算资金拆借利息
        /// </summary>
        public static decimal CalculateInterest(Context ctx, DateTime startDate, DateTime endDate,
            DynamicObject transferBill, out string message)
        {
            // ListSegmentAndRate fills this with segment start date → annual rate in percent;
            // GetSegmentTP returns balance-day sums keyed by the same dates, which the loop below
            // looks up here.
            Dictionary<DateTime, decimal> dicSegmentRate = new Dictionary<DateTime, decimal>();
            decimal yearRate = Convert.ToDecimal(transferBill["FYearRate"]);
            // The returned text is empty unless the bill uses a rate table with no base rates;
            // then the map stays empty, GetSegmentTP returns nothing and the interest comes out as
            // zero.
            message = ListSegmentAndRate(ctx, startDate, endDate, yearRate, dicSegmentRate, transferBill);
            Dictionary<DateTime, decimal> segmentTP = GetSegmentTP(ctx, dicSegmentRate, endDate, transferBill);
            decimal totalInterest = new decimal(0);
            long convertDays = Convert.ToInt64(transferBill["FConvertDay"]);
            // Day basis of the year: a zero or negative FConvertDay falls back to 360.
            convertDays = convertDays > 0 ? convertDays : 360L;
            decimal segmentRate;
            foreach (var kvp in segmentTP)
            {
                segmentRate = dicSegmentRate[kvp.Key];
                // Each segment adds balance-days × rate / 100 / day basis; e.g. 9,800 balance-days
                // at 3.6 on a 360-day basis add 9,800 × 3.6 / 100 / 360 = 0.98.
                totalInterest += (kvp.Value * segmentRate / 100 / convertDays);
            }
            BOSEnums.Enu_RoundType roundType = BOSEnums.Enu_RoundType.Round;
            // Rounding mode and amount digits come from the bill's currency; if no currency row
            // comes back, Round mode with 2 digits is used.
            var currencyData = CommonServiceHelper.GetCurrencyData(ctx, Convert.ToInt64(transferBill["FCURRENCYID_ID"]));
            int decimalDigits = 2;
            if (currencyData != null && currencyData.Count > 0)
            {
                roundType = (BOSEnums.Enu_RoundType) Convert.ToInt32(currencyData[0]["FROUNDTYPE"]);
                decimalDigits = Convert.ToInt32(currencyData[0]["FAMOUNTDIGITS"]);
            }

            return FieldFormatterUtil.MathRound(totalInterest, roundType, decimalDigits);
        }

        /// <summary>
        /// 获取区间内每天的币种额度之和(存入全天币种总额数组中)
        /// </summary>
        /// <returns></returns>
        public static Dictionary<DateTime, decimal> GetSegmentTP(Context ctx, Dictionary<DateTime, decimal> dicSegmentRate,
            DateTime endDate, DynamicObject transferBill)
        {
            // Returns, for each rate key, the sum of the daily outstanding balance above
            // FFreeAmout over the days from that key up to the day before the next key; the last
            // key counts one day only. The first key of dicSegmentRate is taken as the start of
            // the period, so keys are expected in ascending date order.
            Dictionary<DateTime, decimal> dicSegmentTPAmount = new Dictionary<DateTime, decimal>();
            List<DateTime> lsSegmentTime = dicSegmentRate.Keys.ToList();
            // With no rate segments there is nothing to sum and an empty map is returned.
            if (lsSegmentTime.Count() <= 0)
            {
                return dicSegmentTPAmount;
            }

            // Repayments come from approved (status C) repay bills linked to this transfer bill
            // through the link table, dated no later than endDate and sorted by date.
            QueryBuilderParemeter select = new QueryBuilderParemeter()
            {
                FormId = "SC_TransferRepay",
                SelectItems = SelectorItemInfo.CreateItems(" FDate,FCURRENCYID,FRepayAmount "),
                FilterClauseWihtKey = string.Format(
                    " FID in (select distinct FID from T_SC_TRANSFERREPAY_LK where FSBILLID={0}) and FDate<={1} and FDocumentStatus='C' ",
                    Convert.ToInt64(transferBill["ID"]),
                    DateTimeFormatUtils.ToKSQlFormat(endDate)), // 查询日期不超过结束日期的数据
                OrderByClauseWihtKey = "FDate"
            };
            var repayRows = QueryServiceHelper.GetDynamicObjectCollection(ctx, select);
            Dictionary<DateTime, decimal> dicTransferDataRaw = new Dictionary<DateTime, decimal>();
            // Seeding the first key with zero gives all repayments dated on or before the period
            // start one bucket, so they lower the balance from the first day on.
            dicTransferDataRaw.Add(lsSegmentTime[0], new decimal(0));
            foreach (DynamicObject repayRow in repayRows)
            {
                var transferDate = repayRow.GetValue<DateTime>("FDate");
                if (transferDate <= lsSegmentTime[0]) // 小于开始计算日期记在开始计算日期那天
                {
                    dicTransferDataRaw[lsSegmentTime[0]] += repayRow.GetValue<decimal>("FRepayAmount");
                }
                else if (dicTransferDataRaw.ContainsKey(transferDate)) // 已包含该key则累加
                {
                    dicTransferDataRaw[transferDate] += repayRow.GetValue<decimal>("FRepayAmount");
                }
                else // 添加字典
                {
                    dicTransferDataRaw.Add(transferDate, repayRow.GetValue<decimal>("FRepayAmount"));
                }
            }

            // The running balance starts at FTotalAmount and drops by each day's repayments when
            // the walk reaches that day. Example: FTotalAmount 1,000, FFreeAmout 0, keys Jan 1 and
            // Jan 11, 200 repaid on Jan 6: Jan 1–5 add 5 × 1,000 and Jan 6–10 add 5 × 800, so Jan
            // 1 gets 9,000 and Jan 11 gets 800.
            decimal tpTotalAmount = Convert.ToDecimal(transferBill["FTotalAmount"]);
            int i = 0;
            for (; i < lsSegmentTime.Count - 1; i++)
            {
                decimal segmentTPAmount = new decimal(0);
                // Walks each calendar day from this key up to, but not including, the next key; a
                // repayment bucket is applied on the walked day whose date equals its key.
                for (var j = lsSegmentTime[i]; j < lsSegmentTime[i + 1]; j = j.AddDays(1))
                {
                    if (dicTransferDataRaw.ContainsKey(j))
                    {
                        tpTotalAmount -= dicTransferDataRaw[j];
                    }

                    // The free amount is never charged, and a balance below it counts as zero
                    // rather than negative.
                    var dayBalance = Math.Max(0m, tpTotalAmount - Convert.ToDecimal(transferBill["FFreeAmout"]));
                    segmentTPAmount += dayBalance;
                }

                dicSegmentTPAmount.Add(lsSegmentTime[i], segmentTPAmount);
            }

            // After the loop i indexes the last key, whose own repayments are applied before its
            // single day is counted.
            if (dicTransferDataRaw.ContainsKey(lsSegmentTime[i]))
            {
                tpTotalAmount -= dicTransferDataRaw[lsSegmentTime[i]];
            }

            // The last key's one day of balance becomes a segment of its own under that key.
            var lastDayBalance = Math.Max(0m, tpTotalAmount - Convert.ToDecimal(transferBill["FFreeAmout"]));
            dicSegmentTPAmount.Add(lsSegmentTime[i], lastDayBalance);
            return dicSegmentTPAmount;
        }

        /// <summary>
        /// 列分段日期对应利率
        /// </summary>
        public static string ListSegmentAndRate(Context ctx, DateTime startDate, DateTime endDate, decimal yearRate, Dictionary<DateTime, decimal> dicSegmentRate, DynamicObject bill)
        {
            // Fills dicSegmentRate with segment start dates and their annual rates, and returns an
            // empty string except when a rate table has no base rates for the bill's currency.
            string message = string.Empty;
            // 获取利率计算方式
            object rateTypeValue = bill["RateType"];
            // A null, empty or blank RateType counts as 0, the agreed-rate mode that applies
            // yearRate to the whole period.
            int rateType = Convert.ToInt32(ObjectUtils.IsNullOrEmptyOrWhiteSpace(rateTypeValue) ? 0 : rateTypeValue);
            // 如果为协议利率
            if (rateType == 0)
            {
                // 开始日期和结束日期不相同  增加开始日期->结束日期之间数据按照利率进行分组
                if (startDate.CompareTo(endDate) != 0)
                {
                    // Add throws on a key already present; callers shown pass a fresh dictionary.
                    // Start and end keys give one segment plus a closing day at the same rate.
                    dicSegmentRate.Add(startDate, yearRate);
                    dicSegmentRate.Add(endDate, yearRate);
                }
                else
                {
                    // Equal dates give a single key, which GetInterestEntryLs handles as a
                    // single-rate period.
                    dicSegmentRate.Add(startDate, yearRate);
                }
                return message;
            }
            //提取利率表
            var rateTable = Convert.ToInt64(bill["RateTable_id"]);
            //计息货币
            var currencyId = Convert.ToInt64(bill["FCURRENCYID_ID"]);

            // Base rates for the bill's rate table and currency, oldest first; the loop relies on
            // this order to pair each rate with the next rate's begin date.
            QueryBuilderParemeter selectBaseRate = new QueryBuilderParemeter()
            {
                FormId = "SC_BaseRate",
                SelectItems = SelectorItemInfo.CreateItems("FBeginDate,FRate"),
                FilterClauseWihtKey = string.Format("FRateTable={0} and FCURRENCYID={1}", rateTable, currencyId),
                OrderByClauseWihtKey = "FBeginDate"
            };
            var baseRateData = QueryServiceHelper.GetDynamicObjectCollection(ctx, selectBaseRate);
            // 获取到的基准利率条数
            int baseRateCount = baseRateData != null ? baseRateData.Count() : 0;

            if (baseRateCount > 0)
            {
                // 依据基准利率对应开始日期和结束日期遍历数据 并对不同区间利率分组
                for (int i = 0; i < baseRateCount - 1; i++)
                {
                    // Each pass looks at one rate valid from currDate to the day before nextDate.
                    // Example: rates 4.35 from Jan 1 and 3.85 from Jul 1, period Mar 1–Sep 30: Mar
                    // 1 gets 4.35, Jul 1 gets 3.85 and, as this is the last pair, Sep 30 gets
                    // 3.85.
                    DateTime currBusinessTime = baseRateData[i].GetValue<DateTime>("FBeginDate");
                    DateTime currDate = currBusinessTime.Date; // 当前遍历日期
                    DateTime nextDate = (baseRateData[i + 1].GetValue<DateTime>("FBeginDate")).Date;
                    // 区间未找到的特殊情况,利率按照开始日期基准利率计算
                    if (i == 0)
                    {
                        // If the first rate begins after both the start and the end date, no rate
                        // covers the period and the map stays empty.
                        if (startDate < currDate && endDate < currDate)
                        {
                            break;
                        }
                    }

                    // 开始计算日期小于获取到开始日期，且本次取值日期的日期也小于开始日期(获取到的结束日期大于本次遍历日期)->利率为上次遍历到的利率(开始日期小于遍历到的第一个基准利率的区间 ）
                    if (currDate < startDate && nextDate < startDate)
                    {
                        // This rate ended before the period began, so the start key takes the next
                        // rate; later passes overwrite it while their rates also end before the
                        // start.
                        dicSegmentRate[startDate] = baseRateData[i + 1].GetValue<decimal>("FRate");
                        // On the last pair no later pass will run, so the end key is written here
                        // too.
                        if (i == baseRateCount - 2) // 将结束日期添加至字典
                        {
                            dicSegmentRate[endDate] = baseRateData[i + 1].GetValue<decimal>("FRate");
                        }
                    }
                    else
                    {
                        // 开始计算日期小于获取到开始日期， 且本次取值日期时间大于开始日期且小于获取到结束日期->利率为本次遍历到的利率
                        if (currDate < startDate && nextDate > startDate)
                        {
                            // The start falls inside this rate's range, so the period opens at
                            // this rate.
                            dicSegmentRate[startDate] = baseRateData[i].GetValue<decimal>("FRate");
                        }
                        // 开始计算日期大于获取到开始日期， 且本次取值日期时间大于开始日期且小于获取到结束日期->利率为本次遍历到的利率
                        else if (currDate >= startDate)
                        {
                            // 如果本次开始日期大于开始计算日期
                            dicSegmentRate[currDate] = baseRateData[i].GetValue<decimal>("FRate");
                        }
                        // 结束日期小于下个区间开始日期(且大于本区间开始日期)->利率为本次遍历到的利率
                        if (endDate < nextDate)
                        {
                            // The end falls inside this rate's range, so the list closes at this
                            // rate and later rates are not read.
                            dicSegmentRate[endDate] = baseRateData[i].GetValue<decimal>("FRate");
                            break;
                        }
                        // 结束日期等于下个区间开始日期->利率为下个区间利率
                        else if (endDate == nextDate)
                        {
                            // The end is the day a new rate begins, so its single closing day uses
                            // that new rate.
                            dicSegmentRate[endDate] = baseRateData[i + 1].GetValue<decimal>("FRate");
                            break;
                        }
                        // 结束日期大于下个区间开始日期->新增一个区间,结束区间为下一个区间开始日期，利率取下一区间利率
                        dicSegmentRate[nextDate] = baseRateData[i + 1].GetValue<decimal>("FRate");
                        // The end lies beyond nextDate, so nextDate has just become a segment
                        // start; on the last pair the end key is added at the latest rate.
                        if (i == baseRateCount - 2) // 将结束日期添加至字典
                        {
                            dicSegmentRate[endDate] = baseRateData[i + 1].GetValue<decimal>("FRate");
                            break;
                        }
                    }
                }

                // 只有一条基准利率时特殊处理字典中添加当前一条数据
                if (baseRateCount == 1 && baseRateData[0].GetValue<DateTime>("FBeginDate").Date <= endDate)
                {
                    // With one base rate the loop above does not run. If that rate begins by
                    // endDate, the period opens at the later of its begin date and startDate, and
                    // the end key takes the same rate; a single rate beginning after endDate
                    // leaves the map empty.
                    dicSegmentRate[baseRateData[0].GetValue<DateTime>("FBeginDate").Date > startDate ? baseRateData[0].GetValue<DateTime>("FBeginDate").Date : startDate] =
                        baseRateData[0].GetValue<decimal>("FRate");
                    dicSegmentRate[endDate] = baseRateData[0].GetValue<decimal>("FRate");
                }
            }
            else
            {
                // With no base rates the map stays empty and the message names the bill number.
                message = string.Format(
                    ResManager.LoadKDString("资金调拨单{0}未设置基准利率！", "0031140000023855",
                        SubSystemType.FIN),
                    Convert.ToString(bill["BillNo"]));
            }

            return message;
        }

        #region 计算基数

   

        /// <summary>
        /// 获取截至结束日期的偿还金额
        /// </summary>
        /// <returns></returns>
        public static Dictionary<DateTime, decimal> GetPclFactor(Context ctx, bool isPlan, DynamicObject creditBill,
            List<DateTime> lsSeqRate, DateTime lastEndDate, DateTime endDate)
        {

            // Maps dates to principal repaid, counting only repayments dated on or before endDate:
            // planned repay entries of the credit bill when isPlan, otherwise actual payment
            // bills.
            Dictionary<DateTime, decimal> dicFactor = new Dictionary<DateTime, decimal>();
            string dateName, amountName;
            DynamicObject[] calCol;
            if (isPlan)
            {
                dateName = "FPlanRepayDate";
                amountName = "FPlanPclAmount";
                DynamicObjectCollection repayPlanEntries = creditBill["CreditRepayEntry"] as DynamicObjectCollection;
                // Plan rows dated after endDate are dropped and the rest sorted by plan date.
                var repayPlanCol = repayPlanEntries.Where(w => Convert.ToDateTime(w[dateName]).CompareTo(endDate) <= 0)
                    .OrderBy(o => Convert.ToDateTime(o[dateName]));
                calCol = repayPlanCol == null ? null : repayPlanCol.ToArray();
            }
            else
            {
                dateName = "FDATE";
                amountName = "FRealPclAmount";
                QueryBuilderParemeter sqlBuider = new QueryBuilderParemeter();
                sqlBuider.FormId = "AP_PAYBILL";
                sqlBuider.SelectItems = SelectorItemInfo.CreateItems("FDATE,FRealPclAmount");
                // A payment bill qualifies if one of its source entries links straight to this
                // credit bill's repay entries, or links to a payment application entry that in
                // turn links to them; UNION removes duplicate bill IDs.
                sqlBuider.FilterClauseWihtKey = string.Format(@"FID IN (
                        SELECT DISTINCT SRCPAY.FID FROM T_AP_PAYBILLSRCENTRY SRCPAY 
                                INNER JOIN T_AP_PAYBILLSRCENTRY_LK LK ON SRCPAY.FENTRYID=LK.FENTRYID 
                                WHERE LK.FSTABLENAME='T_SC_CreditRepayEntry' AND LK.FSBILLID={0} 
                        UNION 
                        SELECT DISTINCT SRCPAY.FID FROM T_AP_PAYBILLSRCENTRY SRCPAY 
                                INNER JOIN T_AP_PAYBILLSRCENTRY_LK A ON SRCPAY.FENTRYID=A.FENTRYID 
                                INNER JOIN T_CN_PAYAPPLYENTRY B ON A.FSID=B.FENTRYID 
                                INNER JOIN T_CN_PAYAPPLYENTRY_LK C ON B.FENTRYID=C.FENTRYID 
                                WHERE C.FSTABLENAME='T_SC_CreditRepayEntry' AND C.FSBILLID={0}
                        ) AND FDATE<={1}",
                    Convert.ToInt64(creditBill["ID"]),
                    DateTimeFormatUtils.ToKSQlFormat(endDate)); // 查询日期不超过结束日期的数据
                sqlBuider.OrderByClauseWihtKey = "FDATE";
                var col = QueryServiceHelper.GetDynamicObjectCollection(ctx, sqlBuider);
                calCol = col == null ? null : col.ToArray();
            }

            // lsSeqRate must hold at least one key; its first key is the date that collects every
            // repayment dated on or before it.
            GetDicFactor(dicFactor, calCol, lsSeqRate[0], dateName, amountName);
            return dicFactor;
        }

        /// <summary>
        /// 返回已发放金额信息
        /// </summary>
        /// <returns></returns>
        public static Dictionary<DateTime, decimal> GetGrantFactor(Context ctx, bool isPlan, DynamicObject creditBill,
            List<DateTime> lsSeqRate, DateTime lastEndDate, DateTime endDate)
        {
            // 字典(计算需要遍历的每一天  = key，计算需要遍历的累计发放金额  = value)
            Dictionary<DateTime, decimal> dicFactor = new Dictionary<DateTime, decimal>();
            // Same layout as GetPclFactor but for amounts granted: planned grant entries when
            // isPlan, otherwise receipt bills whose source entries link to this credit bill's
            // grant entries, in both cases dated no later than endDate.
            string dateName, amountName;
            DynamicObject[] calCol;
            if (isPlan)
            {
                dateName = "FPlanGrantDate";
                amountName = "FPlanGrantAmount";
                DynamicObjectCollection grantPlanEntries = creditBill["CreditGrantEntry"] as DynamicObjectCollection;
                var planCol = grantPlanEntries.Where(w => Convert.ToDateTime(w[dateName]).CompareTo(endDate) <= 0)
                    .OrderBy(o => Convert.ToDateTime(o[dateName]));
                calCol = planCol == null ? null : planCol.ToArray();
            }
            else
            {
                dateName = "FDATE";
                amountName = "FREALRECAMOUNT";
                QueryBuilderParemeter sqlBuider = new QueryBuilderParemeter();
                sqlBuider.FormId = "AR_RECEIVEBILL";
                sqlBuider.SelectItems = SelectorItemInfo.CreateItems("FDATE,FREALRECAMOUNT");
                sqlBuider.FilterClauseWihtKey = string.Format(@"FID IN (SELECT DISTINCT SRCRECE.FID FROM T_AR_RECEIVEBILLSRCENTRY SRCRECE 
                            INNER JOIN T_AR_RECEIVEBILLSRCENTRY_LK LK
                            ON SRCRECE.FENTRYID=LK.FENTRYID 
                            WHERE LK.FSTABLENAME='T_SC_CreditGrantEntry' AND LK.FSBILLID={0}) AND FDATE<={1}",
                    Convert.ToInt64(creditBill["ID"]),
                    DateTimeFormatUtils.ToKSQlFormat(endDate)); // 查询日期不超过结束日期的数据
                sqlBuider.OrderByClauseWihtKey = "FDATE";
                var col = QueryServiceHelper.GetDynamicObjectCollection(ctx, sqlBuider);
                calCol = col == null ? null : col.ToArray();
            }

            GetDicFactor(dicFactor, calCol, lsSeqRate[0], dateName, amountName);
            return dicFactor;
        }

        private static void GetDicFactor(Dictionary<DateTime, decimal> dicFactor, DynamicObject[] calCol,
            DateTime startCalDate, string dateName, string amountName)
        {
            // With no rows the map is left empty, without even a start-date key; AccruedInterest
            // reads an empty grant map as nothing granted.
            if (calCol == null || calCol.Length < 1)
            {
                return;
            }

            // Example with start Mar 1: rows Feb 10 → 500, Mar 1 → 100, Mar 5 → 200 and Mar 5 → 50
            // give {Mar 1: 600, Mar 5: 250}.
            dicFactor.Add(startCalDate, new decimal(0));
            foreach (DynamicObject row in calCol)
            {
                DateTime businessTime = Convert.ToDateTime(row[dateName]);
                var amount = Convert.ToDecimal(row[amountName]);
                // 若偿还日期在计算开始日期前，则将所有偿还金额全部加在开始计算日期那天
                if (businessTime.CompareTo(startCalDate) <= 0)
                {
                    dicFactor[startCalDate] += amount;
                }
                // 已包含该key则累加
                else if (dicFactor.ContainsKey(businessTime))
                {
                    dicFactor[businessTime] += amount;
                }
                // 添加字典
                else
                {
                    dicFactor.Add(businessTime, amount);
                }
            }
        }

        #endregion


        public static List<InterestEntry> GetInterestEntryLs(List<DateTime> keys, List<decimal> values,
            Dictionary<DateTime, decimal> dicGrantFactor, Dictionary<DateTime, decimal> dicPclFactor,
            decimal freeAmout, decimal tickPoint, DateTime startDate, DateTime endDate, ref decimal factor)
        {
            // Turns rate keys and the grant and repay maps into entries whose Factor is the sum of
            // daily balances above freeAmout. factor is the running principal, raised by grants
            // and lowered by repayments on their dates, and passed by ref so the caller sees its
            // value after the last day. keys and values must be parallel and hold at least one
            // item.
            List<InterestEntry> lsEntry = new List<InterestEntry>();
            decimal curFactor;
            var i = 0;

            // 首尾值相同(只计算一条利率记录)
            if (keys.Count == 1)
            {
                curFactor = new decimal(0);
                // Single rate: walks every day from the key through endDate, so movements dated
                // before startDate still build the balance, but only days from startDate on are
                // summed into the entry.
                for (var j = keys[0]; j <= endDate; j = j.AddDays(1))
                {
                    if (dicGrantFactor.ContainsKey(j))
                    {
                        factor += dicGrantFactor[j];
                    }

                    if (dicPclFactor.ContainsKey(j))
                    {
                        factor -= dicPclFactor[j];
                    }

                    // 正常情况下偿还金额若大于发放金额，则取0（资金未拆借之前利息为0）
                    if (j.CompareTo(startDate) >= 0)
                    {
                        curFactor += Math.Max(0m, factor - freeAmout);
                    }
                }

                InterestEntry inEntry = new InterestEntry();
                inEntry.StartDate = startDate;
                inEntry.EndDate = endDate;
                inEntry.Factor = curFactor;
                // tickPoint arrives already divided by 100 and is added on top of the rate.
                inEntry.YearRate = values[0] + tickPoint;
                lsEntry.Add(inEntry);
                return lsEntry;
            }

            // Each pass closes the segment running from keys[i] to the day before keys[i + 1]; the
            // last key is handled after the loop.
            while (i < keys.Count - 1) // 以开始日期为基础（舍弃最后一条数据）
            {
                curFactor = new decimal(0);
                var j = keys[i];
                for (; j < keys[i + 1]; j = j.AddDays(1))
                {
                    if (dicGrantFactor.ContainsKey(j))
                    {
                        factor += dicGrantFactor[j];
                    }

                    if (dicPclFactor.ContainsKey(j))
                    {
                        factor -= dicPclFactor[j];
                    }

                    // 正常情况下偿还金额若大于发放金额，则取0（资金未拆借之前利息为0）
                    curFactor += Math.Max(0m, factor - freeAmout);
                }

                InterestEntry inEntry = new InterestEntry();
                inEntry.StartDate = keys[i];
                // After the loop j equals keys[i + 1], so the entry ends the day before the next
                // segment starts.
                inEntry.EndDate = j.AddDays(-1); // 减去一天
                inEntry.Factor = curFactor;
                inEntry.YearRate = values[i] + tickPoint;
                lsEntry.Add(inEntry);
                i++;
            }

            // 最后一条数据
            if (dicGrantFactor.ContainsKey(keys[i]))
            {
                // i now indexes the last key; its own movements are applied here and its one day
                // of balance is counted below.
                factor += dicGrantFactor[keys[i]];
            }

            if (dicPclFactor.ContainsKey(keys[i]))
            {
                factor -= dicPclFactor[keys[i]];
            }

            // In lists built by ListSegmentAndRate the last key is endDate, so this is the balance
            // of that one closing day.
            curFactor = Math.Max(0m, factor - freeAmout);
            // 是否添加新明细数据，若利率均相等则修改原来最后一条，否则添加一条新数据
            if (i >= 1 && values[i - 1] == values[i])
            {
                // When the rate matches the previous key, the closing day joins the previous
                // entry; e.g. keys Mar 1, Jul 1 and Sep 30 at 4.35, 3.85 and 3.85 give Mar 1–Jun
                // 30 and Jul 1–Sep 30.
                InterestEntry inEntry = lsEntry[lsEntry.Count - 1]; // 获取最后一笔利息明细
                inEntry.EndDate = endDate; // 重设结束日期
                inEntry.Factor += curFactor; // 叠加本金
            }
            else
            {
                // A rate change on the closing day gets an entry of its own from keys[i] to
                // endDate.
                InterestEntry inEntry = new InterestEntry();
                inEntry.StartDate = keys[i];
                inEntry.EndDate = endDate;
                inEntry.Factor = curFactor;
                inEntry.YearRate = values[i] + tickPoint;
                lsEntry.Add(inEntry);
            }

            return lsEntry;
        }

        private static void GetRateList(Context ctx, DateTime startDate, DateTime endDate, int rateType,
            long rateTableId, long currencyId, Dictionary<DateTime, decimal> dicSegmentRate)
        {
            // 默认按起始日期覆盖
            DateTime tempDate = startDate;
            // rateType here is the date mode passed in from FRATEFORTYPE: 1 picks the rate in
            // force on endDate, any other value the rate in force on startDate.
            if (rateType == 1)
            {
                // 按终止日期覆盖
                tempDate = endDate;
            }

            // Unordered query for the base rates of the table and currency that begin on or before
            // the chosen date.
            QueryBuilderParemeter select = new QueryBuilderParemeter()
            {
                FormId = "SC_BaseRate",
                SelectItems = SelectorItemInfo.CreateItems("FBeginDate,FRate"),
                FilterClauseWihtKey =
                    string.Format("FRateTable={0} and FCURRENCYID={1} and FBeginDate<={2}", rateTableId, currencyId,
                        DateTimeFormatUtils.ToKSQlFormat(tempDate)),
            };
            var baseRateData = QueryServiceHelper.GetDynamicObjectCollection(ctx, select);
            // With no such rate the map stays empty, which AccruedInterest reports as a missing
            // base rate.
            if (baseRateData == null || baseRateData.Count < 1)
            {
                return;
            }

            // Scans for the row with the latest begin date; on ties the first row read wins, since
            // only a strictly later date replaces it. The single rate is stored under startDate,
            // so GetInterestEntryLs applies it to the whole period.
            tempDate = Convert.ToDateTime(baseRateData.First()["FBeginDate"]);
            dicSegmentRate[startDate] = Convert.ToDecimal(baseRateData.First()["FRate"]);
            DateTime businessTime = DateTime.MinValue;
            foreach (var dyRate in baseRateData)
            {
                businessTime = Convert.ToDateTime(dyRate["FBeginDate"]);
                if (businessTime.CompareTo(tempDate) > 0)
                {
                    tempDate = businessTime;
                    dicSegmentRate[startDate] = Convert.ToDecimal(dyRate["FRate"]);
                }
            }
        }


        public static string AccruedInterest(Context ctx, BorrowInterestParameter parameter,
            DynamicObject[] creditBills, bool isPlan)
        {
            // Accrues interest for each credit bill over the parameter's period and builds one
            // interest bill for each credit bill that passes every check. All of them are saved in
            // one call, and the return text lists failures first and then, if the save succeeds,
            // successes. A StartDate of DateTime.MinValue makes each bill work out its own start
            // date below.
            DateTime lastEnd = parameter.StartDate;
            DateTime startCalDate = parameter.StartDate;
            DateTime endDate = parameter.EndDate;
            StringBuilder failStr = new StringBuilder();
            StringBuilder sucessStr = new StringBuilder();
            List<DynamicObject> borrowInterestCol = new List<DynamicObject>();
            // Period text, description and day count come from the parameter dates and are reused
            // for every bill unless the start is worked out per bill.
            string interestExtent = startCalDate.ToShortDateString() + "---" + endDate.ToShortDateString();
            string description = string.Format(
                ResManager.LoadKDString("{0}---{1}的利息", "003848000012414",
                    SubSystemType.FIN), startCalDate.ToShortDateString(), endDate.ToShortDateString());
            var interestDays = GetCountDays(startCalDate, endDate);
            // The interest-bill form metadata is loaded once and shared by every bill built here
            // and by the final save.
            var formMetadata = MetaDataServiceHelper.GetFormMetaData(ctx, "SC_BorrowInterest");
            // 计算进度总数
            int progressCnt = 0;
            // Progress advances by one per bill out of twice the bill count, and is reported only
            // for bills that produce an interest bill; the last call after saving reports
            // completion.
            int progressMax = creditBills.Length * 2;
            // Both are overwritten from each bill before they are read.
            int rateType = 0, rateforType = 2; // 判断查询基本利率的起始日期还是终止日期
            foreach (DynamicObject creditBill in creditBills)
            {
                progressCnt += 1;
                // 已审核
                if (!StringUtils.EqualsIgnoreCase(Convert.ToString(creditBill["DocumentStatus"]),
                    DocumentStatus.C.ToString()))
                {
                    // Only approved bills (status C) are accrued.
                    failStr.AppendLine(string.Format(
                        ResManager.LoadKDString("信贷单{0}未审核，不能进行预提利息！", "0031140000023856",
                            SubSystemType.FIN), creditBill["BillNo"]));
                    continue;
                }

                // 取每笔信贷单自己的 最后一笔利息明细的 截止日期
                DateTime startDateByCal = Convert.ToDateTime(creditBill["FStartDate"]);
                // Day before the bill's own start date; the count of days without interest below
                // begins here.
                DateTime iEndDate = startDateByCal.AddDays(-1);

                DynamicObjectCollection interestEntries = creditBill["CreditInterestEntry"] as DynamicObjectCollection;

                // 利息期间跳过单据中已经有分录期间存在的
                if (lastEnd == DateTime.MinValue)
                {
                    // Only entries with an interest number count as already accrued; the latest
                    // end date among them moves the start to the next day, otherwise accrual
                    // starts at the bill's FStartDate.
                    var lastInteEntry = interestEntries.Where(o=>!Convert.ToString(o["FINTERESTNO"]).IsNullOrEmptyOrWhiteSpace()).OrderByDescending(a => Convert.ToDateTime(a["FENDDATE"]))
                        .FirstOrDefault();
                    if (lastInteEntry != null)
                    {
                        // 把已预提结束日期加一天
                        startCalDate = Convert.ToDateTime(lastInteEntry["FENDDATE"]).AddDays(1);
                    }
                    else
                    {
                        startCalDate = startDateByCal;
                    }

 

                    // Period text, description and day count are rebuilt from this bill's own
                    // start date.
                    interestExtent = startCalDate.ToShortDateString() + "---" + endDate.ToShortDateString();
                    description = string.Format(
                        ResManager.LoadKDString("{0}---{1}的利息", "003848000012414",
                            SubSystemType.FIN), startCalDate.ToShortDateString(), endDate.ToShortDateString());
                    interestDays = GetCountDays(startCalDate, endDate);
                }

                string billNos = string.Empty;
                // Any numbered interest entry whose range overlaps startCalDate..endDate blocks
                // the bill, e.g. an entry Jan 1–Jan 31 against a run from Jan 20; the overlapping
                // numbers are joined with commas into the message.
                foreach (DynamicObject dynamicDetail in interestEntries.Where(o=>!Convert.ToString(o["FINTERESTNO"]).IsNullOrEmptyOrWhiteSpace()))
                {
                    var begin = Convert.ToDateTime(dynamicDetail["FBEGINDATE"]);
                    var end = Convert.ToDateTime(dynamicDetail["FENDDATE"]);
                    if (startCalDate <= end && endDate>=begin)
                    {
                        if (billNos.IsNullOrEmpty())
                        {
                            billNos = Convert.ToString(dynamicDetail["FINTERESTNO"]);
                        }
                        else
                        {
                            billNos = string.Format("{0},{1}", billNos, Convert.ToString(dynamicDetail["FINTERESTNO"]));
                        }
                    }
                    
                }

                if (!billNos.IsNullOrEmpty())
                {
                    failStr.AppendLine(string.Format("信贷单{0}预提期间与借款利息单{1}期间存在交叉，请检查！", creditBill["BillNo"], billNos));

                    continue;
                }

                // A start after the end, for example a per-bill start that lands past endDate,
                // blocks the bill.
                if (endDate.CompareTo(startCalDate) < 0)
                {
                    failStr.AppendLine(string.Format(
                        ResManager.LoadKDString("信贷单{0}计算起始日期大于终止日期，不能进行预提利息！", "0031140000023858",
                            SubSystemType.FIN), creditBill["BillNo"]));
                    continue;
                }

                // 保存 日期-利率 的信息 (timeKeys只用于记录分段区间的个数以及分隔时间  rates用于获取相应区间的年利率，范围与timeKeys条数一致)
                var dicTimeRate = new Dictionary<DateTime, decimal>();

                // 如果为利率表，需要根据日期对应获取相应利率
                decimal yearRate = Convert.ToDecimal(creditBill["FRate"]);
                // 取利率计算方式，0.协议利率，1.利率表
                rateType = Convert.ToInt32(creditBill["RateType"]);
                // Agreed-rate bills need a non-zero rate; rate-table bills take their rates from
                // base rates.
                if (yearRate == new decimal(0) && rateType == 0)
                {
                    failStr.AppendLine(string.Format(
                        ResManager.LoadKDString("信贷单{0}利率类型为协议利率，利率为0，不能进行预提利息！", "0031140000023850",
                            SubSystemType.FIN), creditBill["BillNo"]));
                    continue;
                }

                // FRATEFORTYPE 0 or 1 together with a rate table gives one rate for the whole
                // period through GetRateList; every other combination goes through
                // ListSegmentAndRate, which picks its mode from the bill's RateType.
                rateforType = Convert.ToInt32(creditBill["FRATEFORTYPE"]); // 0.起始日期 1.截至日期
                if (rateforType == 0 ||
                    rateforType == 1)
                {
                    if (rateType == 1)
                    {
                        // 获取信贷单 起始日期 到 截至日期 的利率信息
                        GetRateList(ctx, startCalDate, endDate, rateforType,
                            Convert.ToInt64(creditBill["RateTable_id"]),
                            Convert.ToInt64(creditBill["FCURRENCYID_ID"]), dicTimeRate);
                    }
                    else
                    {
                        ListSegmentAndRate(ctx, startCalDate, endDate, yearRate, dicTimeRate, creditBill);
                    }
                }
                else
                {
                    ListSegmentAndRate(ctx, startCalDate, endDate, yearRate, dicTimeRate, creditBill);
                }

                // An empty map means no rate covers the period.
                if (dicTimeRate.Count < 1)
                {
                    failStr.AppendLine(string.Format(
                        ResManager.LoadKDString("信贷单{0}该段区间未设置基准利率！", "0031140000023851",
                            SubSystemType.FIN), creditBill["BillNo"]));
                    continue;
                }

                // 退出循环逻辑
                if (dicTimeRate.Keys.ToList().All(s => s.CompareTo(endDate) > 0))
                {
                    // A map whose keys all lie after endDate is treated the same as having no
                    // rate.
                    failStr.AppendLine(string.Format(
                        ResManager.LoadKDString("信贷单{0}该段区间未设置基准利率！", "0031140000023851",
                            SubSystemType.FIN), creditBill["BillNo"]));
                    continue;
                }

                // 获取key与values中的数据
                var timeKeys = dicTimeRate.Keys.ToList();
                // Keys and values are taken in the map's order and must stay parallel, since
                // GetInterestEntryLs pairs keys[i] with rates[i].
                var rates = dicTimeRate.Values.ToList();

                /*  获取发放日期和金额的对应实体(关键——发放日期和金额) */
                // 不得早于开始计算日期，不得晚于本次计息结束日期->分段区间 
                // 获取本区间的初始金额(截止至计算开始日期)
                Dictionary<DateTime, decimal> dicGrantFactor =
                    GetGrantFactor(ctx, isPlan, creditBill, timeKeys, iEndDate, endDate);
                // An empty grant map, meaning no grant dated on or before endDate, skips the bill
                // before repayments are read.
                if (dicGrantFactor.Count < 1)
                {
                    failStr.AppendLine(string.Format(
                        ResManager.LoadKDString("信贷单{0}发放金额为0，不参与计算！", "0031140000023852",
                            SubSystemType.FIN), creditBill["BillNo"]));
                    continue;
                }

                // 获取偿还日期和金额的对应实体(关键——偿还日期和金额)
                Dictionary<DateTime, decimal> dicPclFactor =
                    GetPclFactor(ctx, isPlan, creditBill, timeKeys, iEndDate, endDate);
                // 信贷单基础本金
                decimal freeAmount = Convert.ToDecimal(creditBill["FFreeAmout"]);
                // 信贷单加点(百分比相除) 
                decimal tickPoint = Convert.ToDecimal(creditBill["FTICKPOINT"]) / 100;
                // 用于存放每段计算出来的本金(会随着偿还而变化)
                decimal factor = 0;

                // 记录利息分录的信息（日期，日期，天数，年利率， 计算本金）
                List<InterestEntry> inEntryLs = GetInterestEntryLs(timeKeys, rates, dicGrantFactor, dicPclFactor,
                    freeAmount, tickPoint, startCalDate, endDate, ref factor);
                // Bills in which every entry has zero balance-days are skipped, so each saved bill
                // has at least one interest row.
                if (inEntryLs.Count < 1 || inEntryLs.All(w => w.Factor <= new decimal(0)))
                {
                    failStr.AppendLine(string.Format(
                        ResManager.LoadKDString("信贷单{0}计息本金为0，不参与计算！", "0031140000023853",
                            SubSystemType.FIN), creditBill["BillNo"]));
                    continue;
                }

                // Days from the bill's own start to the day before accrual starts. Example:
                // FStartDate Jan 5, startCalDate Jan 15: GetCountDays(Jan 4, Jan 15) counts 12
                // days inclusive, and minus 2 gives 10, Jan 5–14; starting on FStartDate gives 0.
                int stopDays = GetCountDays(iEndDate, startCalDate) - 2;

                // 生成明细--------------------------------------------开始
                /*  生成集团结息单内容 */
                DynamicObject borrowInterest = GenerateBorrowInterest(ctx, creditBill, inEntryLs, formMetadata,
                    interestExtent, description, interestDays, stopDays, factor);
                borrowInterestCol.Add(borrowInterest);

                // The success line shows the bill's rounded total in the transaction currency.
                sucessStr.AppendLine(string.Format(
                    ResManager.LoadKDString("信贷单{0}，开始日期{1}，终止日期{2}，利息金额{3:N2}。", "0031140000023854",
                        SubSystemType.FIN), creditBill["BillNo"], startCalDate.ToShortDateString(),
                    endDate.ToShortDateString(), borrowInterest["FPAYTOTALAMOUNTFOR"]));
                // 生成明细--------------------------------------------完成

                if (parameter.ProgressAction != null)
                {
                    parameter.ProgressAction(progressMax, progressCnt);
                }
            }
            // 保存集团结息单
            if (borrowInterestCol.Count > 0)
            {
                DynamicObject[] borrowInterests = borrowInterestCol.ToArray();
                OperateOption saveOption = OperateOption.Create();
                // All generated bills go through a single Save operation; if it fails, only its
                // validation messages are added and the success lines are dropped.
                var result = BusinessDataServiceHelper.Save(ctx, formMetadata.BusinessInfo, borrowInterests, saveOption, "Save");
                if (result.IsSuccess)
                {
                    // Success lines follow all failure lines in the returned text.
                    failStr.Append(sucessStr);
                }
                else
                {
                    foreach (var item in result.ValidationErrors)
                    {
                        failStr.AppendLine(item.Message);
                    }
                }
            }

            if (parameter.ProgressAction != null)
            {
                parameter.ProgressAction(progressMax, progressMax);
            }
            return failStr.ToString();
        }



        /// <summary>
        /// 生成信贷预提详情
        /// </summary>
        public static DynamicObject GenerateBorrowInterest(Context ctx, DynamicObject creditBill,
            List<InterestEntry> inEntryLs, FormMetadata formMetadata,
            string interestExtent, string description, int interestDays, int stopInterestDays, decimal factor)
        {
            // Builds an unsaved interest bill from the credit bill and the computed entries; the
            // caller saves it.
            DynamicObject borrowInterest = formMetadata.BusinessInfo.GetDynamicObjectType().CreateInstance() as DynamicObject;
            borrowInterest["FBillTypeID_Id"] = "582aba4fbbedf7"; // 单据
            // Today's server date with the time dropped, used as bill date, creation date and
            // exchange-rate date.
            DateTime date = Convert.ToDateTime(CommonServiceHelper.GetSystemTime(ctx).ToShortDateString());
            borrowInterest["FDate"] = date; // 日期
            borrowInterest["FBankID_Id"] = creditBill["FBankID_Id"]; // 银行
            borrowInterest["FBankActID_Id"] = creditBill["FBankActID_Id"]; // 银行账户
            borrowInterest["FCURRENCYID_Id"] = creditBill["FCURRENCYID_Id"]; //货币
            // Default book currency and exchange-rate type of the funds organisation; the book
            // currency also decides the second rounding set below.
            var curAndTypeId =
                CommonServiceHelper.GetDefCurrencyAndExchangeTypeByBizOrgID(ctx,
                    Convert.ToInt64(creditBill["FFundsOrgID_Id"]), 0L); //新范式内部获取币别、汇率类型、账簿id
            borrowInterest["FMAINBOOKID_Id"] = curAndTypeId["FCyForID"]; // 记账本位币
            borrowInterest["FCREDITBILLNO"] = creditBill["BillNo"]; // 信贷单
            borrowInterest["FInterestExtent"] = interestExtent; // 利息期间
            borrowInterest["FInterestDays"] = interestDays; // 计息天数
            borrowInterest["FStopDays"] = stopInterestDays; // 不计息天数
            borrowInterest["FRateShow"] = creditBill["FRateShow"]; // 年利率
            // 获取业务实体的默认汇率类型
            borrowInterest["FEXCHANGETYPE_Id"] = curAndTypeId["FRateType"];
            long curId = Convert.ToInt64(borrowInterest["FCURRENCYID_Id"]);
            long bookId = Convert.ToInt64(borrowInterest["FMAINBOOKID_Id"]);
            // Rate that converts the bill currency into the book currency on the bill date; each
            // row's book amount is its rounded interest times this rate.
            decimal excRate = CommonServiceHelper.GetExchangeBusRate(ctx, curId,
                bookId, Convert.ToInt64(borrowInterest["FEXCHANGETYPE_Id"]), date); // 汇率
            borrowInterest["FEXCHANGERATE"] = excRate;
            borrowInterest["FFreeAmout"] = creditBill["FFreeAmout"]; // 基础本金
            borrowInterest["FBORROWAMOUNT"] = creditBill["FLoanAmount"]; // 借入本金
            borrowInterest["FFundsOrgID_Id"] = creditBill["FFundsOrgID_Id"]; // 资金组织
            borrowInterest["FAssureOrgId"] = creditBill["FAssureOrgId"]; // 业务组织
            borrowInterest["FDESCRIPTION"] = description; // 备注
            borrowInterest["FCreatorId_Id"] = ctx.UserId; // 制单人
            borrowInterest["FCreateDate"] = date;
            borrowInterest["DocumentStatus"] = DocumentStatus.Z.ToString(); // 单据状态
            // 本币
            DynamicObjectCollection interestRows =
                borrowInterest["BORROWINTERESTENTRY"] as DynamicObjectCollection; // 利息分录
            int seq = 1;
            // Day basis of the year, falling back to 360 when the credit bill's value is zero or
            // negative, as in CalculateInterest.
            int convertDays = Convert.ToInt32(creditBill["FCONVERTDAY"]); // 利息计算天数
            if (convertDays <= 0)
            {
                convertDays = 360;
            }

            var currencyData = CommonServiceHelper.GetCurrencyData(ctx, curId);
            int decimalDigits = 2;
            BOSEnums.Enu_RoundType roundType = BOSEnums.Enu_RoundType.Round;
            if (currencyData != null && currencyData.Count > 0)
            {
                roundType = (BOSEnums.Enu_RoundType) Convert.ToInt32(currencyData[0]["FROUNDTYPE"]);
                decimalDigits = Convert.ToInt32(currencyData[0]["FAMOUNTDIGITS"]);
            }

            // Book-currency rounding reuses the transaction settings when both currencies match;
            // otherwise it is read for the book currency with the same fallback of Round mode and
            // 2 digits.
            int decimalDigitsB = 2;
            BOSEnums.Enu_RoundType roundTypeB = BOSEnums.Enu_RoundType.Round;
            if (curId == bookId)
            {
                decimalDigitsB = decimalDigits;
                roundTypeB = roundType;
            }
            else
            {
                currencyData = CommonServiceHelper.GetCurrencyData(ctx, bookId);
                if (currencyData != null && currencyData.Count > 0)
                {
                    roundTypeB = (BOSEnums.Enu_RoundType) Convert.ToInt32(currencyData[0]["FROUNDTYPE"]);
                    decimalDigitsB = Convert.ToInt32(currencyData[0]["FAMOUNTDIGITS"]);
                }
            }

            // 本位币
            decimal amount, amountFor;
            decimal sumAmount = new decimal(0),
                sumAmountFor = new decimal(0),
                sumFactor = new decimal(0);
            foreach (InterestEntry item in inEntryLs)
            {
                // Entries with no positive balance-days get no row, and Seq counts only the rows
                // written, so it has no gaps.
                if (item.Factor <= new decimal(0)) // 计息资金为0，上一段过滤掉
                {
                    continue;
                }

                // 利息分录
                DynamicObject interestRow = interestRows.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;
                interestRow["Seq"] = seq;
                interestRow["FINTERESTTYPE"] = 0; // 利息类型
                interestRow["FBEGINDATE"] = item.StartDate;
                interestRow["FENDDATE"] = item.EndDate;
                interestRow["FDAYS"] = GetCountDays(item.StartDate, item.EndDate);
                interestRow["FYEARRATE"] = item.YearRate;
                interestRow["FFACTOR"] = item.Factor; //资金
                sumFactor += item.Factor;
                // Row interest = balance-days × rate / 100 / day basis, rounded per row. Example:
                // 9,000,000 balance-days at 4.85 on 360 days give 1,212.50, and at an exchange
                // rate of 7 the book amount is 8,487.50.
                amountFor = FieldFormatterUtil.MathRound(item.Factor * item.YearRate / 100 / convertDays, roundType,
                    decimalDigits);
                interestRow["FPAYAMOUNTFOR"] = amountFor; //信贷金额
                sumAmountFor += amountFor;
                amount = FieldFormatterUtil.MathRound(amountFor * excRate, roundTypeB,
                    decimalDigitsB);
                interestRow["FPAYAMOUNT"] = amount; //信贷金额(本位币)
                sumAmount += amount;
                seq++;
                interestRows.Add(interestRow);
            }

            // Totals add up the already-rounded row amounts before the final rounding, so header
            // and rows agree.
            borrowInterest["FTOTALFACTOR"] = sumFactor;
            borrowInterest["FPAYTOTALAMOUNTFOR"] =
                FieldFormatterUtil.MathRound(sumAmountFor, roundType, decimalDigits);
            borrowInterest["FPAYTOTALAMOUNT"] = FieldFormatterUtil.MathRound(sumAmount, roundTypeB, decimalDigitsB);

            return borrowInterest;
        }

        /// <summary>
        /// Counts days inclusively and ignores time of day: Jan 1 to Jan 31 gives 31, equal dates
        /// give 1, and an end one day before the start gives 0.
        /// </summary>
        private static int GetCountDays(DateTime startTime, DateTime endTime)
        {
            // 解析datetime类型的参数
            DateTime startDateTime = DateTime.Parse(startTime.ToShortDateString());
            DateTime endDateTime = DateTime.Parse(endTime.ToShortDateString());
            // 计算两个时间差值
            TimeSpan dateSpan = endDateTime.Subtract(startDateTime);
            // 获取前一个时间和后一个时间的间隔天数
            int nDays = Convert.ToInt32(dateSpan.TotalDays);
            return nDays + 1;
        }

        /// <summary>
        /// 划款类型校验
        /// </summary>
        /// <returns>true-符合，false-不符合</returns>
        public static bool CheckAcntMatchsettleCatgory(DynamicObject accountObj, long settleCatergory)
        {
            // Returns false for a null or empty account; otherwise the account's FACCOUNTTYPE must
            // be 1 for category 1, 2 for category 2 and 0 for any other category.
            bool isMatch = true;
            if (ObjectUtils.IsNullOrEmpty(accountObj))
            {
                return false;
            }

            switch (settleCatergory)
            {
                // 收款
                case 1:
                {
                    if (Convert.ToInt64(accountObj["FACCOUNTTYPE"]) != 1)
                    {
                        isMatch = false;
                    }

                    break;
                }
                // 付款
                case 2:
                {
                    if (Convert.ToInt64(accountObj["FACCOUNTTYPE"]) != 2)
                    {
                        isMatch = false;
                    }

                    break;
                }
                // 往账
                default:
                    if (Convert.ToInt64(accountObj["FACCOUNTTYPE"]) != 0)
                    {
                        isMatch = false;
                    }

                    break;
            }

            return isMatch;
        }
    }
}
