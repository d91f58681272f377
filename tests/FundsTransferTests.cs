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
    public class FundsTransferTests
    {
        private const string Rec = "546d4a78d26794", Pay = "552b125d0c0fe0", Inner = "552b12170c0fac";
        private const string CalcPerm = "SC_FundsTransf:55518e8dbba52c", RepayView = "SC_TransferRepay:6e44119a58cb4a8e86f6c385e14a17ad";
        private static readonly DateTime Jan30 = new DateTime(2026, 1, 30);

        /// <summary>The shared seed, the current org's functions, the bill types, settle types and permissions.</summary>
        private static Context Ctx(params string[] permissions)
        {
            var ctx = TestHost.NewContext();
            ctx.CurrentOrganizationInfo.FunctionIds = new List<long> { 101, 110, 111 };
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "未启用", FOrgFunctions = "110" });
            ctx.Insert("BOS_BillType", new[] { Rec, Pay, Inner }.Select(t => (object)new { FID = t, FBILLTYPEID = t, FNumber = t, FName = t }).ToArray());
            ctx.Insert("BD_SETTLETYPE", new { FID = 4, FNumber = "JS04", FName = "电汇", FTYPE = "1", FSETTLECATEGORY = 0 },
                new { FID = 20599, FNumber = "JS20", FName = "内部转账", FTYPE = "4", FSETTLECATEGORY = 0 });
            foreach (var p in permissions)
                ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = p.Split(':')[0], FPERMITEM = p.Split(':')[1], FORGID = 1 });
            return ctx;
        }

        /// <summary>A saved bill of 100,000.00 (funds org 1, CNY) with two rows, last interest up to 2025-12-31.</summary>
        private static void Bill(Context ctx, long id, string type = Pay, string status = "C", string rateType = "0", decimal rate = 3.6m, int last = 0)
        {
            ctx.Insert("SC_FundsTransf", new
            {
                FID = id, FBillNo = "FT" + id, FBillTypeID = type, FDocumentStatus = status, FFundsOrgID = 1, FCURRENCYID = 1, FMAINBOOKID = 1,
                FEXCHANGERATE = 1m, FTotalAmount = 100000m, FRateType = rateType, FYearRate = rate, FRateTable = 1,
                FLastEndDate = new DateTime(2025, 12, 31).AddDays(last), FDate = new DateTime(2025, 12, 1)
            });
            ctx.Insert("FFUNDSTRANSFENTRY", new { FEntryID = id * 10, FID = id, FSeq = 1 }, new { FEntryID = id * 10 + 1, FID = id, FSeq = 2 });
        }

        private static object InnerAcct(long id, long org) => new { FID = id, FNumber = "NB" + id, FName = "内部户" + id, FORGSETGROUP = 2, FCreateOrgId = 1, FMAPPINGORGID = org, FUseOrgId = org, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FISDEFAULTINNERACCT = "1" };

        private static (long Id, long Bill, int Day, decimal Amount, string Status) Repay(long id, long bill, int day, decimal amount, string status = "C") => (id, bill, day, amount, status);

        /// <summary>Repayment bills of January 2026, each linked to its transfer bill.</summary>
        private static void Repays(Context ctx, params (long Id, long Bill, int Day, decimal Amount, string Status)[] rows)
        {
            foreach (var r in rows)
            {
                ctx.Insert("SC_TransferRepay", new { FID = r.Id, FDate = new DateTime(2026, 1, r.Day), FRepayAmount = r.Amount, FDocumentStatus = r.Status, FCURRENCYID = 1 });
                ctx.Insert("T_SC_TRANSFERREPAY_LK", new { FID = r.Id, FSBILLID = r.Bill });
            }
        }

        private static DynamicFormView Open(Context ctx, long id) => ctx.OpenBill("SC_FundsTransf", id, OperationStatus.EDIT);

        /// <summary>Clicks a bar item and answers the dialog it shows with an end date.</summary>
        private static DynamicFormView CalcTo(DynamicFormView view, DateTime end)
        {
            view.ClickBarItem("tbCalcInterest");
            var dialog = view.ShownForms.Last().View;
            dialog.UpdateValue("FEndDate", end);
            dialog.ClickButton("FOK");
            return dialog;
        }

        private static object Stored(Context ctx, string column, long id) => Store.Read(ctx, $"SELECT {column} AS V FROM SC_FundsTransf WHERE FID = {id}")[0]["V"];

        [Fact]
        public void TR1_NewBillStartsTodayWithTheTypesSettleTypeAndNoCounterparties()
        {
            var m = Ctx().OpenBill("SC_FundsTransf").Model;
            Assert.Equal(DateTime.Today, m.GetValue("FBEGINDATE"));
            Assert.Equal(DateTime.Today, m.GetValue("FENDDATE"));
            Assert.Equal(DateTime.Today.AddDays(-1), m.GetValue("FLastEndDate"));
            Assert.Equal(4L, m.GetBaseDataID("FSettleTypeID"));
            Assert.Equal(1L, m.GetBaseDataID("FFundsOrgID"));
            Assert.Null(m.GetValue("FPayOrgID"));
            Assert.Null(m.GetValue("FReceiveOrgId", 0));
            Assert.Equal(0, m.GetEntryRowCount("FFUNDSINTERESTFENTRY"));
        }

        [Fact]
        public void TR2_OrgAndBeginDateChangesCascade()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            ctx.Insert("CN_INNERACCOUNT", InnerAcct(11, 2), InnerAcct(12, 1));
            var view = Open(ctx, 1);
            view.UpdateValue("FPayOrgID", 2L);
            Assert.Equal(11L, view.Model.GetBaseDataID("FINNERACCOUNTID"));
            view.UpdateValue("FReceiveOrgId", 1L, 0);
            Assert.All(new[] { 0, 1 }, r => Assert.Equal((1L, 12L), (view.Model.GetBaseDataID("FReceiveOrgId", r), view.Model.GetBaseDataID("FOPPOSITEINNERACCTID", r))));
            view.UpdateValue("FBEGINDATE", new DateTime(2026, 3, 10));
            Assert.Equal(new DateTime(2026, 3, 9), view.Model.GetValue("FLastEndDate"));

            ctx.Insert("BD_BANK", new { FID = 1, FNumber = "B1", FName = "工行" });
            var rec = ctx.OpenBill("SC_FundsTransf");
            rec.Model.SetValue("FBankID", 1L);
            rec.UpdateValue("FPayOrgID", 2L);
            Assert.Null(rec.Model.GetValue("FBankID"));
        }

        [Fact]
        public void TR3_ReceiveOrgLookUpSkipsThePayOrgAndNotesNeedTheLendingOrg()
        {
            var ctx = Ctx();
            ctx.Insert("CN_BILLRECEIVABLE", new { FID = 31, FBILLID = 31, FNumber = "PJ31", FSETTLESTATUS = 0, FCURRENCYID = 1, FPAYORGID = 1, FSETTLEORGID = 1 },
                new { FID = 32, FBILLID = 32, FNumber = "PJ32", FSETTLESTATUS = 0, FCURRENCYID = 1, FPAYORGID = 2, FSETTLEORGID = 2 });
            var view = ctx.OpenBill("SC_FundsTransf");
            Assert.Null(view.F7("FRECBILLID"));
            Assert.Equal("请先录入借出组织的内容！", view.LastMessage());
            view.UpdateValue("FPayOrgID", 1L);
            Assert.Equal(new[] { 2L }, view.F7("FReceiveOrgId").Select(r => Convert.ToInt64(r["FOrgID"])));
            Assert.Equal(new[] { 31L }, view.F7("FRECBILLID").Select(r => Convert.ToInt64(r["FID"])));
        }

        [Fact]
        public void TR4_CalcInterestChargesTheDaysOfThePeriodAndSaves()
        {
            var ctx = Ctx(CalcPerm);
            Bill(ctx, 1);
            var view = Open(ctx, 1);
            CalcTo(view, Jan30);
            Assert.Contains("计息对象FT1", view.LastMessage());
            Assert.EndsWith("利息金额300.00", view.LastMessage());
            Assert.Equal(300m, Convert.ToDecimal(Stored(ctx, "FInterestAmount", 1)));
            Assert.Equal(300m, Convert.ToDecimal(Stored(ctx, "FOwedInterest", 1)));
            Assert.Equal("2026-01-30 00:00:00", Stored(ctx, "FLastEndDate", 1));
            var row = Store.Read(ctx, "SELECT * FROM FFUNDSINTERESTFENTRY WHERE FID = 1").Single();
            Assert.Equal("2026-01-01 00:00:00", row["FStartDate"]);
            Assert.Equal(300m, Convert.ToDecimal(row["FDetailInterestAmt"]));
        }

        [Fact]
        public void TR4_AuditedRepaymentLowersTheBalanceFromItsDate()
        {
            var ctx = Ctx(CalcPerm);
            Bill(ctx, 1);
            Repays(ctx, Repay(501, 1, 16, 40000m), Repay(502, 1, 10, 50000m, "A"), Repay(503, 2, 5, 90000m));
            var view = Open(ctx, 1);
            CalcTo(view, Jan30);
            // 15 days on 100,000.00 and 15 days on 60,000.00 at 3.6% / 360
            Assert.EndsWith("利息金额240.00", view.LastMessage());
        }

        [Fact]
        public void TR4_RateTableBillsTakeTheBaseRatesOfThePeriod()
        {
            var cases = new (string Expected, (int Year, int Month, int Day, decimal Rate)[] Rates)[]
            {
                ("资金调拨单FT1未设置基准利率！", new (int, int, int, decimal)[0]),
                ("利息金额300.00", new[] { (2025, 1, 1, 3.6m) }),
                ("利息金额300.00", new[] { (2024, 1, 1, 3.0m), (2025, 6, 1, 3.6m) }),
                ("利息金额450.00", new[] { (2025, 1, 1, 3.6m), (2026, 1, 16, 7.2m) }),
            };
            foreach (var c in cases)
            {
                var ctx = Ctx(CalcPerm);
                ctx.Insert("SC_RateTable", new { FID = 1, FNumber = "LLB01", FName = "人民币贷款利率" });
                Bill(ctx, 1, rateType: "1", rate: 0m);
                foreach (var r in c.Rates) ctx.Insert("SC_BaseRate", new { FID = r.Year * 100 + r.Month, FRateTable = 1, FCURRENCYID = 1, FBeginDate = new DateTime(r.Year, r.Month, r.Day), FRate = r.Rate });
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
            view.ClickBarItem("tbCalcInterest");
            Assert.Empty(view.ShownForms);
            ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = "SC_FundsTransf", FPERMITEM = "55518e8dbba52c", FORGID = 1 });
            view.ClickBarItem("tbCalcInterest");
            var dialog = view.ShownForms.Single().View;
            Assert.Equal(new DateTime(2026, 1, 1), dialog.Model.GetValue("FStartDate"));
            Assert.Equal("FT1", dialog.Model.GetValue("FINTERESTOBJID"));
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
            Bill(ctx, 2, status: "A");
            Bill(ctx, 3, last: 31);
            var list = ctx.OpenList("SC_FundsTransf");
            list.SelectRows(1, 2, 3);
            CalcTo(list, Jan30);
            var lines = list.LastMessage().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("资金调拨单FT1，开始日期", lines[0]);
            Assert.EndsWith("利息金额300.00", lines[0]);
            Assert.Equal("资金调拨单FT2,单据状态未审核不能计息计算！", lines[1]);
            Assert.StartsWith("资金调拨单FT3，利息计算终止时间", lines[2]);
            Assert.Equal(300m, Convert.ToDecimal(Stored(ctx, "FInterestAmount", 1)));
            Assert.Equal(1, Store.Read(ctx, "SELECT * FROM FFUNDSINTERESTFENTRY").Count);
        }

        [Fact]
        public void TR6_ChangeAgreedRateSavesTheNewRateAndRefusesRateTables()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
            Bill(ctx, 2, rateType: "1");
            var table = Open(ctx, 2);
            table.ClickBarItem("tbChangeYearRate");
            Assert.Equal("只支持修改协议利率。", table.LastMessage());
            Assert.Empty(table.ShownForms);
            var view = Open(ctx, 1);
            view.ClickBarItem("tbChangeYearRate");
            var dialog = view.ShownForms.Single().View;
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
            Repays(ctx, Repay(501, 1, 16, 40000m), Repay(502, 2, 10, 50000m));
            var view = Open(ctx, 1);
            view.ClickBarItem("tbDetailRepayment");
            Assert.Equal("当前用户没有调拨还款单的查看权限！", view.LastMessage());
            Assert.Empty(view.ShownForms);
            ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = "SC_TransferRepay", FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = 1 });
            view.ClickBarItem("tbDetailRepayment");
            Assert.Equal(new[] { 501L }, view.ShownForms.Single().View.ListRows().Select(r => Convert.ToInt64(r["FID"])));
            var list = ctx.OpenList("SC_FundsTransf");
            list.SelectRows(1, 2);
            list.ClickBarItem("tbDetailRepayment");
            Assert.Equal(new[] { 501L, 502L }, list.ShownForms.Single().View.ListRows().Select(r => Convert.ToInt64(r["FID"])).OrderBy(i => i));
        }

        [Fact]
        public void TR8_BillTypeChangeDropsAFundsOrgLackingTheFunctionAndClearsThePaySide()
        {
            var ctx = Ctx();
            ctx.CurrentOrganizationInfo = new OrganizationInfo { ID = 2, FunctionIds = new List<long> { 101, 110 } };
            var view = ctx.OpenBill("SC_FundsTransf");
            Assert.Equal(2L, view.Model.GetBaseDataID("FFundsOrgID"));
            view.UpdateValue("FPayOrgID", 1L);
            view.UpdateValue("FBillTypeID", Pay);
            Assert.Null(view.Model.GetValue("FFundsOrgID"));
            Assert.Null(view.Model.GetValue("FPayOrgID"));
            Assert.Null(view.Model.GetValue("FSettleTypeID"));
            Assert.Equal(0, view.Model.GetEntryRowCount("FFUNDSTRANSFENTRY"));
        }

        [Fact]
        public void TR8_ChangingTheMainOrgAsksForANewBill()
        {
            var ctx = Ctx();
            var view = ctx.OpenBill("SC_FundsTransf");
            view.UpdateValue("FFundsOrgID", 2L);
            Assert.Equal("主业务组织已改变，系统将创建新单，是否继续？", view.LastMessage());
            view.AnswerMessage(MessageBoxResult.No);
            Assert.Equal(1L, view.Model.GetBaseDataID("FFundsOrgID"));
            Assert.Equal(new[] { "总部", "1" }, (List<string>)view.GetControl("FFundsOrgID").CustomProperties["Value"]);
            view.UpdateValue("FFundsOrgID", 2L);
            view.AnswerMessage(MessageBoxResult.Yes);
            Assert.Equal(2L, view.Model.GetBaseDataID("FFundsOrgID"));
            Assert.Equal(OperationStatus.ADDNEW, view.OpenParameter.Status);
        }

        [Fact]
        public void TR8_CopyingWithoutCreatePermissionWarnsAndCloses()
        {
            var ctx = Ctx();
            Bill(ctx, 1);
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
            Assert.False(Open(ctx, 1).GetControl("FFundsOrgID").Enabled);
            ctx.IsMultiOrg = false;
            var view = ctx.OpenBill("SC_FundsTransf");
            Assert.All(new[] { "FFundsOrgID", "FPayOrgID", "FReceiveOrgId" }, k =>
            {
                Assert.Equal(1L, view.Model.GetBaseDataID(k));
                Assert.False(view.GetControl(k).Enabled);
            });
        }

        [Fact]
        public void TR8_DrawnBillTakesTheRelatedPayOrgAndNewRowsTheFirstRowsReceiveOrg()
        {
            var ctx = Ctx();
            ctx.Insert("ORG_BizRelation", new { FBIZRELATIONID = 1, FBRTYPEID = "112" });
            ctx.Insert("t_org_bizrelationEntry", new { FEntryID = 1, FBIZRELATIONID = 1, FSeq = 1, FORGID = 1, FRELATIONORGID = 2, FISDEFAULT = 1 });
            var drawn = ctx.OpenBill("SC_FundsTransf", null, OperationStatus.ADDNEW, CreateFrom.Draw);
            Assert.Equal(2L, drawn.Model.GetBaseDataID("FPayOrgID"));

            Bill(ctx, 1);
            ctx.Insert("CN_INNERACCOUNT", InnerAcct(12, 2));
            var view = Open(ctx, 1);
            view.UpdateValue("FReceiveOrgId", 2L, 0);
            view.InvokeOperation("NewEntry", "FFUNDSTRANSFENTRY");
            Assert.Equal((2L, 12L), (view.Model.GetBaseDataID("FReceiveOrgId", 2), view.Model.GetBaseDataID("FOPPOSITEINNERACCTID", 2)));
            Assert.Equal(3, view.Model.GetValue("FCount"));
        }

        [Fact]
        public void TR9_RepaymentLookUpsFollowTheBusinessTypeAndBank()
        {
            var ctx = Ctx();
            ctx.Insert("CN_INNERACCOUNT", new { FID = 21, FNumber = "NB21", FORGSETGROUP = 1, FCreateOrgId = 1, FMAPPINGORGID = 2 }, new { FID = 22, FNumber = "NB22", FORGSETGROUP = 2, FCreateOrgId = 1, FMAPPINGORGID = 2 });
            ctx.Insert("CN_BANKACNT", new { FID = 61, FNumber = "61", FBANKID = 1 }, new { FID = 62, FNumber = "62", FBANKID = 2 });
            ctx.Insert("BD_BANK", new { FID = 1, FNumber = "B1", FName = "工行" });
            var view = ctx.OpenBill("SC_TransferRepay");
            Assert.Equal(new[] { 4L }, view.F7("FSETTLETYPEID").Select(r => Convert.ToInt64(r["FID"])));
            view.UpdateValue("FSETTLETYPEID", 4L);
            view.UpdateValue("FBUSINESSTYPE", Inner);
            Assert.Null(view.Model.GetValue("FSETTLETYPEID"));
            Assert.Equal(new[] { 20599L }, view.F7("FSETTLETYPEID").Select(r => Convert.ToInt64(r["FID"])));
            view.UpdateValue("FFundsOrgID", 1L);
            view.UpdateValue("FPayOrgID", 2L);
            Assert.Equal(new[] { 21L }, view.F7("FINNERACCOUNTID").Select(r => Convert.ToInt64(r["FID"])));
            view.UpdateValue("FBankID", 1L);
            Assert.Equal(new[] { 61L }, view.F7("FBankAcctID").Select(r => Convert.ToInt64(r["FID"])));
        }
    }
}
