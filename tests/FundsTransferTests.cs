/*
 * Exercises the SC_FundsTransf bill and list and the SC_TransferRepay form. It covers defaults and
 * cascades between orgs, inner accounts and look-ups, the interest calculation started from the
 * toolbar, the agreed-rate change, the repayment view, and the org, copy and bill-type rules. Ctx
 * seeds settle types, a bank and an extra org. Bill and Repay insert rows straight into the store,
 * and Open reopens a bill in edit mode. Interest tests go through CalcTo and read the outcome from
 * the view's last message and from stored columns. Each test builds its own context, so grants and
 * rows never carry over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Core;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    internal static class RowIds
    {
        /// <summary>
        /// Projects rows to their ids as longs, by FID unless another key such as FOrgID is given.
        /// </summary>
        public static IEnumerable<long> Ids(this IEnumerable<Kingdee.BOS.Orm.DataEntity.DynamicObject> rows, string key = "FID") => rows.Select(r => Convert.ToInt64(r[key]));
    }

    public class FundsTransferTests
    {
        /// <summary>
        /// Ids of the three bill types, in the order the FBillTypeID look-up lists them; Pay is the
        /// type Bill uses unless told otherwise.
        /// </summary>
        private const string Rec = "546d4a78d26794", Pay = "552b125d0c0fe0", Inner = "552b12170c0fac";
        /// <summary>
        /// End date of the interest tests: with interest charged up to 2025-12-31, the period runs
        /// from 1 to 30 January, 30 days.
        /// </summary>
        private static readonly DateTime Jan30 = new DateTime(2026, 1, 30);

        private static Context Ctx(bool calcPermission = false)
        {
            var ctx = TestHost.NewContext();
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "未启用", FOrgFunctions = "110" });
            // Settle type 4 (type 1) is the one a new bill takes and the default repayment look-up
            // lists; 20599 (type 4) is the one left for the Inner business type.
            ctx.Insert("BD_SETTLETYPE", new { FID = 4, FNumber = "JS04", FTYPE = "1", FSETTLECATEGORY = 0 }, new { FID = 20599, FNumber = "JS20", FTYPE = "4", FSETTLECATEGORY = 0 });
            ctx.Insert("BD_BANK", new { FID = 1, FNumber = "B1", FName = "工行" });
            // The permission item the interest dialog needs; without it the toolbar item opens
            // nothing.
            if (calcPermission) Grant(ctx, "SC_FundsTransf", "55518e8dbba52c");
            return ctx;
        }

        /// <summary>
        /// Grants an item to the context user in org 1.
        /// </summary>
        private static void Grant(Context ctx, string formId, string item) => ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = formId, FPERMITEM = item, FORGID = 1 });

        /// <summary>A saved bill FT{id}: 100,000.00 CNY, funds org 1, two rows, interest up to 2025-12-31 (+ days).</summary>
        private static void Bill(Context ctx, long id, string type = Pay, string status = "C", string rateType = "0", decimal rate = 3.6m, int last = 0, decimal amount = 100000m)
        {
            // FLastEndDate is the last day interest was charged, so the next period starts the day
            // after; last moves it forward.
            ctx.Insert("SC_FundsTransf", new
            {
                FID = id, FBillNo = "FT" + id, FBillTypeID = type, FDocumentStatus = status, FFundsOrgID = 1, FCURRENCYID = 1, FMAINBOOKID = 1,
                FEXCHANGERATE = 1m, FTotalAmount = amount, FRateType = rateType, FYearRate = rate, FRateTable = 1, FLastEndDate = new DateTime(2025, 12, 31).AddDays(last)
            });
            // Two entry rows with ids id*10 and id*10+1, so FT1 has 10 and 11; TR8 adds a third.
            ctx.Insert("FFUNDSTRANSFENTRY", new { FEntryID = id * 10, FID = id, FSeq = 1 }, new { FEntryID = id * 10 + 1, FID = id, FSeq = 2 });
        }

        /// <summary>
        /// An inner account of org set group 2, mapped to and used by the given org, marked
        /// default, with document status C and forbid status A.
        /// </summary>
        private static object InnerAcct(long id, long org) => new { FID = id, FORGSETGROUP = 2, FCreateOrgId = 1, FMAPPINGORGID = org, FUseOrgId = org, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FISDEFAULTINNERACCT = "1" };

        /// <summary>A repayment bill of 2026 linked to its transfer bill.</summary>
        private static void Repay(Context ctx, long id, long bill, int day, decimal amount, string status = "C", int month = 1)
        {
            // The link row ties the repayment to its transfer bill; TR4 expects only repayments in
            // status C to lower the balance.
            ctx.Insert("SC_TransferRepay", new { FID = id, FDate = new DateTime(2026, month, day), FRepayAmount = amount, FDocumentStatus = status, FCURRENCYID = 1 });
            ctx.Insert("T_SC_TRANSFERREPAY_LK", new { FID = id, FSBILLID = bill });
        }

        private static DynamicFormView Open(Context ctx, long id) => ctx.OpenBill("SC_FundsTransf", id, OperationStatus.EDIT);

        private static void CalcTo(DynamicFormView view, DateTime end)
        {
            view.ClickBarItem("tbCalcInterest");
            // The dialog is the last shown form, so this works on a bill view and on a list alike;
            // only the end date is set, and the start date keeps its default.
            var dialog = view.ShownForms.Last().View;
            dialog.UpdateValue("FEndDate", end);
            dialog.ClickButton("FOK");
        }

        private static long Id(DynamicFormView view, string key, int row = 0) => view.Model.GetBaseDataID(key, row);

        /// <summary>
        /// Reads a column straight from the store; dates come back as text such as 2026-01-30
        /// 00:00:00.
        /// </summary>
        private static object Stored(Context ctx, string column, long id) => Store.Read(ctx, $"SELECT {column} AS V FROM SC_FundsTransf WHERE FID = {id}")[0]["V"];

        [Fact]
        public void TR1_NewBillStartsTodayWithTheTypesSettleTypeAndNoCounterparties()
        {
            var view = Ctx().OpenBill("SC_FundsTransf");
            var m = view.Model;
            var today = DateTime.Today;
            // Begin and end dates default to today and the last end date to yesterday, so interest
            // would start today.
            Assert.Equal(new object[] { today, today, today.AddDays(-1) }, new[] { "FBEGINDATE", "FENDDATE", "FLastEndDate" }.Select(k => m.GetValue(k)));
            // Settle type 4 comes with the default bill type; a new bill has no counterparty orgs
            // and no interest rows.
            Assert.Equal(4L, m.GetBaseDataID("FSettleTypeID"));
            Assert.Equal(1L, m.GetBaseDataID("FFundsOrgID"));
            Assert.True(m.GetValue("FPayOrgID") == null && m.GetValue("FReceiveOrgId") == null);
            Assert.Equal(0, m.GetEntryRowCount("FFUNDSINTERESTFENTRY"));
            Assert.Equal(new object[] { Rec, Pay, Inner }, view.F7("FBillTypeID").Select(r => r["Id"])); // the look-up lists the form's types
        }

        [Fact]
        public void TR2_OrgAndBeginDateChangesCascade()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            ctx.Insert("CN_INNERACCOUNT", InnerAcct(11, 2), InnerAcct(12, 1));
            var view = Open(ctx, 1);
            // The pay org fills the bill's inner account with org 2's account 11.
            view.UpdateValue("FPayOrgID", 2L);
            Assert.Equal(11L, Id(view, "FINNERACCOUNTID"));
            // Setting the receive org on row 0 fills both rows, and each row's opposite inner
            // account becomes org 1's account 12.
            view.UpdateValue("FReceiveOrgId", 1L, 0);
            Assert.Equal(new[] { 1L, 1L, 12L, 12L }, new[] { Id(view, "FReceiveOrgId"), Id(view, "FReceiveOrgId", 1), Id(view, "FOPPOSITEINNERACCTID"), Id(view, "FOPPOSITEINNERACCTID", 1) });
            // The last end date follows the begin date as the day before, so 10 March gives 9
            // March.
            view.UpdateValue("FBEGINDATE", new DateTime(2026, 3, 10));
            Assert.Equal(new DateTime(2026, 3, 9), view.Model.GetValue("FLastEndDate"));

            // On a new bill, choosing the pay org clears a bank set before it.
            var rec = ctx.OpenBill("SC_FundsTransf");
            rec.Model.SetValue("FBankID", 1L);
            rec.UpdateValue("FPayOrgID", 2L);
            Assert.Null(rec.Model.GetValue("FBankID"));
        }

        [Fact]
        public void TR3_ReceiveOrgLookUpSkipsThePayOrgAndNotesNeedTheLendingOrg()
        {
            var ctx = Ctx();
            ctx.Insert("CN_BILLRECEIVABLE", new { FID = 31, FBILLID = 31, FSETTLESTATUS = 0, FCURRENCYID = 1, FPAYORGID = 1, FSETTLEORGID = 1 },
                new { FID = 32, FBILLID = 32, FSETTLESTATUS = 0, FCURRENCYID = 1, FPAYORGID = 2, FSETTLEORGID = 2 });
            var view = ctx.OpenBill("SC_FundsTransf");
            // Before the pay org is set, the receivable-bill look-up opens nothing and shows a
            // message instead.
            Assert.Null(view.F7("FRECBILLID"));
            Assert.Equal("请先录入借出组织的内容！", view.LastMessage());
            view.UpdateValue("FPayOrgID", 1L);
            // With pay org 1, the receive-org look-up leaves org 1 out, and the note look-up lists
            // only 31, whose pay and settle org are 1; 32 belongs to org 2.
            Assert.Equal(new[] { 2L }, view.F7("FReceiveOrgId").Ids("FOrgID"));
            Assert.Equal(new[] { 31L }, view.F7("FRECBILLID").Ids());
        }

        [Fact]
        public void TR4_CalcInterestChargesTheDaysOfThePeriodLessAuditedRepaymentsAndSaves()
        {
            var ctx = Ctx(true);
            Bill(ctx, 1);
            var view = Open(ctx, 1);
            CalcTo(view, Jan30); // 30 days on 100,000.00 at 3.6% / 360
            Assert.StartsWith("计息对象FT1", view.LastMessage());
            Assert.EndsWith("利息金额300.00", view.LastMessage());
            // The calculation saves, so the stored last end date moves to the period end.
            Assert.Equal("2026-01-30 00:00:00", Stored(ctx, "FLastEndDate", 1));
            // 501 is in status C and on this bill, 502 is in status A, and 503 belongs to bill 2,
            // so only 501's 40,000.00 lowers the balance, from 15 February on.
            Repay(ctx, 501, 1, 15, 40000m, month: 2);
            Repay(ctx, 502, 1, 10, 50000m, "A", 2);
            Repay(ctx, 503, 2, 5, 90000m, month: 2);
            CalcTo(view, new DateTime(2026, 3, 1)); // from Jan 31st: 15 days on 100,000.00, from Feb 15th 15 days on 60,000.00
            // 3.6% / 360 is 0.01% a day: 15 × 10.00 + 15 × 6.00 = 240.00. The stored interest and
            // owed interest then add up to 300.00 + 240.00 = 540.00.
            Assert.EndsWith("利息金额240.00", view.LastMessage());
            Assert.Equal((540m, 540m), (Convert.ToDecimal(Stored(ctx, "FInterestAmount", 1)), Convert.ToDecimal(Stored(ctx, "FOwedInterest", 1))));
            // Each calculation writes one interest row, starting the day after the previous end
            // date.
            Assert.Equal(new object[] { "2026-01-01 00:00:00", "2026-01-31 00:00:00" }, Store.Read(ctx, "SELECT FStartDate FROM FFUNDSINTERESTFENTRY ORDER BY FSeq").Select(r => r["FStartDate"]));
            // This further grant lets the copy open, whereas TR8 shows a copy without it being
            // refused.
            Grant(ctx, "SC_FundsTransf", "fce8b1aca2144beeb3c6655eaf78bc34");
            var copy = ctx.OpenBill("SC_FundsTransf", 1L, OperationStatus.ADDNEW, CreateFrom.Copy); // a copy starts without the interest
            Assert.Equal((0m, 0m), (Convert.ToDecimal(copy.Model.GetValue("FInterestAmount")), Convert.ToDecimal(copy.Model.GetValue("FOwedInterest"))));
            // 3,000,000,000.00 × 0.01% × 30 = 9,000,000.00, a result the calculation must reach
            // with a balance beyond the int range.
            Bill(ctx, 2, amount: 3000000000m); // a balance above the int range
            var large = Open(ctx, 2);
            CalcTo(large, Jan30);
            Assert.EndsWith("利息金额9,000,000.00", large.LastMessage());
        }

        [Fact]
        public void TR4_RateTableBillsTakeTheBaseRatesOfThePeriod()
        {
            // base rates (begin date, rate): none, one, all before the period, one changing on Jan 16th (15 days at each rate)
            var cases = new (string Expected, (string Begin, decimal Rate)[] Rates)[]
            {
                ("资金调拨单FT1未设置基准利率！", new (string, decimal)[0]),
                ("利息金额300.00", new[] { ("2025-01-01", 3.6m) }),
                ("利息金额300.00", new[] { ("2024-01-01", 3.0m), ("2025-06-01", 3.6m) }),
                ("利息金额450.00", new[] { ("2025-01-01", 3.6m), ("2026-01-16", 7.2m) }),
            };
            // Each case gets a fresh context and a rate-table bill at rate 0, so the rate comes
            // only from the base rates. The latest rate begun before the period applies, so 3.6
            // wins over 3.0. The change on 16 January gives 15 × 10.00 + 15 × 20.00 = 450.00.
            foreach (var c in cases)
            {
                var ctx = Ctx(true);
                ctx.Insert("SC_RateTable", new { FID = 1, FNumber = "LLB01" });
                Bill(ctx, 1, rateType: "1", rate: 0m);
                foreach (var r in c.Rates) ctx.Insert("SC_BaseRate", new { FRateTable = 1, FCURRENCYID = 1, FBeginDate = DateTime.Parse(r.Begin), FRate = r.Rate });
                var view = Open(ctx, 1);
                CalcTo(view, Jan30);
                Assert.EndsWith(c.Expected, view.LastMessage());
            }
        }

        [Fact]
        public void TR4_DialogChecksItsDatesAndNeedsThePermission()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            var view = Open(ctx, 1);
            // Without the permission item the toolbar opens no dialog.
            view.ClickBarItem("tbCalcInterest");
            Assert.Empty(view.ShownForms);
            Grant(ctx, "SC_FundsTransf", "55518e8dbba52c");
            view.ClickBarItem("tbCalcInterest");
            var dialog = view.ShownForms.Single().View;
            // The dialog shows the bill number and proposes the day after the last end date, 1
            // January 2026.
            Assert.Equal(("FT1", new DateTime(2026, 1, 1)), ((string)dialog.Model.GetValue("FINTERESTOBJID"), (DateTime)dialog.Model.GetValue("FStartDate")));
            // Both checks keep the dialog open: first a start not after the last end date, then an
            // end before the start.
            dialog.UpdateValue("FStartDate", new DateTime(2025, 12, 31));
            dialog.ClickButton("FOK");
            Assert.Equal("开始日期必须大于上次计息日期", dialog.LastMessage());
            dialog.UpdateValue("FStartDate", new DateTime(2026, 2, 1));
            dialog.UpdateValue("FEndDate", Jan30);
            dialog.ClickButton("FOK");
            Assert.Equal("结束日期必须大于起始日期", dialog.LastMessage());
            Assert.False(dialog.IsClosed);
        }

        [Fact]
        public void TR5_ListCalculatesEveryAuditedBillAndListsTheRefused()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            // Bill 2 is not audited, and bill 3 has interest up to 31 January, past the 30 January
            // end; both are refused by message while bill 1 is calculated.
            Bill(ctx, 2, status: "A");
            Bill(ctx, 3, last: 31);
            var list = ctx.OpenList("SC_FundsTransf");
            list.SelectRows(1, 2, 3);
            CalcTo(list, Jan30);
            // One message line per selected bill, in the order selected, and only bill 1 gets an
            // interest row and its 300.00.
            var lines = list.LastMessage().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.Matches("^资金调拨单FT1，开始日期.*利息金额300.00$", lines[0]);
            Assert.Equal("资金调拨单FT2,单据状态未审核不能计息计算！", lines[1]);
            Assert.StartsWith("资金调拨单FT3，利息计算终止时间", lines[2]);
            Assert.Equal(300m, Convert.ToDecimal(Stored(ctx, "FInterestAmount", 1)));
            Assert.Single(Store.Read(ctx, "SELECT * FROM FFUNDSINTERESTFENTRY"));
        }

        [Fact]
        public void TR6_ChangeAgreedRateSavesTheNewRateAndRefusesRateTables()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            Bill(ctx, 2, rateType: "1");
            var table = Open(ctx, 2);
            // A rate-table bill (rate type 1) is refused with a message, and no dialog opens.
            table.ClickBarItem("tbChangeYearRate");
            Assert.Equal("只支持修改协议利率。", table.LastMessage());
            Assert.Empty(table.ShownForms);
            var view = Open(ctx, 1);
            view.ClickBarItem("tbChangeYearRate");
            var dialog = view.ShownForms.Single().View;
            // The agreed rate typed in the dialog is saved to the store on OK.
            dialog.UpdateValue("FYearRate", 4.5m);
            dialog.ClickButton("FOK");
            Assert.Equal(4.5m, Convert.ToDecimal(Stored(ctx, "FYearRate", 1)));
        }

        [Fact]
        public void TR7_RepaymentsShowTheBillsOwnRepaymentsWithViewPermission()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            Bill(ctx, 2);
            Repay(ctx, 501, 1, 16, 40000m);
            Repay(ctx, 502, 2, 10, 50000m);
            var view = Open(ctx, 1);
            // Without view permission on repayments, a message is shown and no form opens.
            view.ClickBarItem("tbDetailRepayment");
            Assert.Equal("当前用户没有调拨还款单的查看权限！", view.LastMessage());
            Assert.Empty(view.ShownForms);
            Grant(ctx, "SC_TransferRepay", "6e44119a58cb4a8e86f6c385e14a17ad");
            view.ClickBarItem("tbDetailRepayment");
            // From a bill only its own repayment 501 is listed; from the list with bills 1 and 2
            // selected, both 501 and 502 are listed, sorted because their order is not asserted.
            Assert.Equal(new[] { 501L }, view.ShownForms.Single().View.ListRows().Ids());
            var list = ctx.OpenList("SC_FundsTransf");
            list.SelectRows(1, 2);
            list.ClickBarItem("tbDetailRepayment");
            Assert.Equal(new[] { 501L, 502L }, list.ShownForms.Single().View.ListRows().Ids().Order());
        }

        [Fact]
        public void TR8_BillTypeChangeDropsAFundsOrgLackingTheFunctionAndClearsThePaySide()
        {
            var ctx = Ctx();
            // With org 2 as the current org, a new bill takes it as funds org.
            ctx.CurrentOrganizationInfo = new OrganizationInfo { ID = 2 };
            var view = ctx.OpenBill("SC_FundsTransf");
            Assert.Equal(2L, Id(view, "FFundsOrgID"));
            view.UpdateValue("FPayOrgID", 1L);
            // Switching to type ZJDB02_SYS clears the funds org, pay org and settle type, and
            // removes the entry rows.
            Assert.True(view.SetItemValueByNumber("FBillTypeID", "ZJDB02_SYS"));
            Assert.All(new[] { "FFundsOrgID", "FPayOrgID", "FSettleTypeID" }, k => Assert.Null(view.Model.GetValue(k)));
            Assert.Equal(0, view.Model.GetEntryRowCount("FFUNDSTRANSFENTRY"));
        }

        [Fact]
        public void TR8_ChangingTheMainOrgAsksForANewBill()
        {
            var ctx = Ctx();
            var view = ctx.OpenBill("SC_FundsTransf");
            view.UpdateValue("FFundsOrgID", 2L);
            // Changing the funds org asks before creating a new bill; No restores org 1 together
            // with its control value of name and id.
            Assert.Equal("主业务组织已改变，系统将创建新单，是否继续？", view.LastMessage());
            view.AnswerMessage(MessageBoxResult.No);
            Assert.Equal(1L, Id(view, "FFundsOrgID"));
            Assert.Equal(new[] { "总部", "1" }, (List<string>)view.GetControl("FFundsOrgID").CustomProperties["Value"]);
            // Yes keeps the new funds org.
            view.UpdateValue("FFundsOrgID", 2L);
            view.AnswerMessage(MessageBoxResult.Yes);
            Assert.Equal(2L, Id(view, "FFundsOrgID"));
        }

        [Fact]
        public void TR8_CopyingWithoutCreatePermissionWarnsAndCloses()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            // No create permission is granted here, so the copy warns, and OK closes the view.
            var view = ctx.OpenBill("SC_FundsTransf", 1L, OperationStatus.ADDNEW, CreateFrom.Copy);
            Assert.StartsWith("您不能复制【资金调拨单】，可能原因如下：", view.LastMessage());
            Assert.Contains("您在【总部】下无【资金调拨单】的创建权", view.LastMessage());
            view.AnswerMessage(MessageBoxResult.OK);
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void TR8_OrgsLockedForExistingBillsAndInSingleOrg()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            // An existing bill's funds org is locked; in a single-org context all three orgs
            // default to org 1 and are locked.
            Assert.False(Open(ctx, 1).GetControl("FFundsOrgID").Enabled);
            ctx.IsMultiOrg = false;
            var view = ctx.OpenBill("SC_FundsTransf");
            Assert.All(new[] { "FFundsOrgID", "FPayOrgID", "FReceiveOrgId" }, k => Assert.Equal((1L, false), (Id(view, k), view.GetControl(k).Enabled)));
        }

        [Fact]
        public void TR8_DrawnBillTakesTheRelatedPayOrgAndNewRowsTheFirstRowsReceiveOrg()
        {
            var ctx = Ctx();
            // Relation type 112 from org 1 to org 2 gives a drawn bill pay org 2.
            ctx.Insert("ORG_BizRelation", new { FBIZRELATIONID = 1, FBRTYPEID = "112" });
            ctx.Insert("t_org_bizrelationEntry", new { FEntryID = 1, FBIZRELATIONID = 1, FSeq = 1, FORGID = 1, FRELATIONORGID = 2, FISDEFAULT = 1 });
            var drawn = ctx.OpenBill("SC_FundsTransf", null, OperationStatus.ADDNEW, CreateFrom.Draw);
            Assert.Equal(2L, Id(drawn, "FPayOrgID"));

            Bill(ctx, 1);
            ctx.Insert("CN_INNERACCOUNT", InnerAcct(12, 2));
            var view = Open(ctx, 1);
            // A new row copies row 0's receive org 2 and its inner account 12, and FCount becomes
            // 3: Bill's two rows plus the new one.
            view.UpdateValue("FReceiveOrgId", 2L, 0);
            view.InvokeOperation("NewEntry", "FFUNDSTRANSFENTRY");
            Assert.Equal((2L, 12L), (Id(view, "FReceiveOrgId", 2), Id(view, "FOPPOSITEINNERACCTID", 2)));
            Assert.Equal(3, view.Model.GetValue("FCount"));
        }

        [Fact]
        public void TR9_RepaymentLookUpsFollowTheBusinessTypeAndBank()
        {
            var ctx = Ctx();
            // 21 is of org set group 1 and 22 of group 2, both mapped to org 2; only 21 is
            // expected in the repayment's inner-account look-up.
            ctx.Insert("CN_INNERACCOUNT", new { FID = 21, FORGSETGROUP = 1, FCreateOrgId = 1, FMAPPINGORGID = 2 }, new { FID = 22, FORGSETGROUP = 2, FCreateOrgId = 1, FMAPPINGORGID = 2 });
            // Accounts 61 and 62 belong to banks 1 and 2, so choosing bank 1 narrows the account
            // look-up to 61.
            ctx.Insert("CN_BANKACNT", new { FID = 61, FBANKID = 1 }, new { FID = 62, FBANKID = 2 });
            var view = ctx.OpenBill("SC_TransferRepay");
            // By default the settle-type look-up lists only 4 (type 1); the Inner business type
            // clears the chosen 4 and lists only 20599 (type 4).
            Assert.Equal(new[] { 4L }, view.F7("FSETTLETYPEID").Ids());
            view.UpdateValue("FSETTLETYPEID", 4L);
            view.UpdateValue("FBUSINESSTYPE", Inner);
            Assert.Null(view.Model.GetValue("FSETTLETYPEID"));
            Assert.Equal(new[] { 20599L }, view.F7("FSETTLETYPEID").Ids());
            view.UpdateValue("FFundsOrgID", 1L);
            view.UpdateValue("FPayOrgID", 2L);
            Assert.Equal(new[] { 21L }, view.F7("FINNERACCOUNTID").Ids());
            view.UpdateValue("FBankID", 1L);
            Assert.Equal(new[] { 61L }, view.F7("FBankAcctID").Ids());
        }
    }
}
