using System;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Core;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class CreditTests
    {
        private const string AccruePermission = "58363d2d39360f", ViewPermission = "6e44119a58cb4a8e86f6c385e14a17ad";
        private static readonly DateTime Jan1 = new DateTime(2026, 1, 1), Jan31 = new DateTime(2026, 1, 31);

        private static Context Ctx(params string[] permissions)
        {
            var ctx = TestHost.NewContext();
            ctx.Insert("SEC_User", new { FUserID = ctx.UserId, FName = "张三" });
            ctx.Insert("ASC_ScanPoint", new { FID = 5, FNumber = "SP01", FName = "扫描点1", FORGID = 1, FISDEFAULT = "1" });
            foreach (var p in permissions) ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = "SC_Credit", FPERMITEM = p, FORGID = 1 });
            return ctx;
        }

        private static void Imaging(Context ctx) =>
            ctx.Insert("BOS_SysParameter", new { FCATEGORY = "ASC_SysParameter", FORGID = 0, FACCTBOOKID = 0, FKEY = "FUseImageSystem", FVALUE = "True" });

        /// <summary>A credit of 100000 CNY from 2026-01-01, granted that day, repaid 2026-12-31.</summary>
        private static void Credit(Context ctx, long id, string no, string status = "C", int rateType = 0, decimal rate = 3.6m, long rateTable = 0, decimal free = 0, long scanPoint = 5)
        {
            ctx.Insert("SC_Credit", new { FID = id, FBillNo = no, FDocumentStatus = status, FFundsOrgID = 1, FCURRENCYID = Seed.CNY, FDate = Jan1, FStartDate = Jan1,
                FLoanAmount = 100000m, FRATETYPE = rateType, FRate = rate, FRateTable = rateTable, FFreeAmout = free, FScanPoint = scanPoint, FCREATORID = ctx.UserId });
            ctx.Insert("FCreditGrantEntry", new { FEntryID = id, FID = id, FSeq = 1, FPlanGrantAmount = 100000m, FPlanGrantDate = Jan1 });
            ctx.Insert("FCreditRepayEntry", new { FEntryID = id, FID = id, FSeq = 1, FPlanPclAmount = 100000m, FPlanRepayDate = new DateTime(2026, 12, 31) });
        }

        private static void InterestEntry(Context ctx, long creditId, string no, DateTime begin, DateTime end) =>
            ctx.Insert("FCreditInterestEntry", new { FEntryID = creditId, FID = creditId, FSeq = 1, FINTERESTNO = no, FBEGINDATE = begin, FENDDATE = end });

        private static DynamicFormView Shown(DynamicFormView view) => view.ShownForms.Last().View;

        private static string S(object o) => Convert.ToString(o);

        // the dialog's OK runs the accrual on a task; the dialog closes when it is done
        private static void Ok(DynamicFormView dialog) { dialog.ClickButton("FOK"); Assert.True(SpinWait.SpinUntil(() => dialog.IsClosed, 20000)); }

        private static int Rows(Context ctx, string table) => Store.Read(ctx, "SELECT * FROM \"" + table + "\"").Count;

        [Fact]
        public void CR1_NewCreditTakesTheDefaultScanPointAndFollowsImaging()
        {
            var ctx = Ctx();
            var off = ctx.OpenBill("SC_Credit");
            Assert.Equal(5, off.Model.GetBaseDataID("FScanPoint"));
            Assert.False(off.GetMainBarItem("tbBtnCover").Visible);
            Assert.False(off.GetControl("FScanPoint").Visible);
            Imaging(ctx);
            var on = ctx.OpenBill("SC_Credit");
            Assert.True(on.GetMainBarItem("tbBtnCover").Visible);
            Assert.True(on.GetFieldEditor("FScanPoint", 0).MustInput);
        }

        [Fact]
        public void CR2_SinglePlanRowsFollowTheHeader()
        {
            var view = Ctx().OpenBill("SC_Credit");
            view.UpdateValue("FLoanAmount", 5000m);
            view.UpdateValue("FStartDate", Jan1);
            view.UpdateValue("FDueDate", Jan31);
            Assert.Equal(5000m, view.Model.GetValue("FPlanGrantAmount", 0));
            Assert.Equal(5000m, view.Model.GetValue("FPlanPclAmount", 0));
            Assert.Equal(Jan1, view.Model.GetValue("FPlanGrantDate", 0));
            Assert.Equal(Jan31, view.Model.GetValue("FPlanRepayDate", 0));
        }

        [Fact]
        public void CR3_NewPlanRowTakesWhatIsLeftOfTheLoan()
        {
            var view = Ctx().OpenBill("SC_Credit");
            view.UpdateValue("FLoanAmount", 1000m);
            view.UpdateValue("FPlanGrantAmount", 600m, 0);
            view.InvokeOperation("NewEntry", "FCreditGrantEntry");
            Assert.Equal(400m, view.Model.GetValue("FPlanGrantAmount", 1));
            view.InvokeOperation("NewEntry", "FCreditGrantEntry");
            Assert.Equal(0m, view.Model.GetValue("FPlanGrantAmount", 2));
            // with two rows the header no longer drives them
            view.UpdateValue("FLoanAmount", 2000m);
            Assert.Equal(600m, view.Model.GetValue("FPlanGrantAmount", 0));
            Assert.Equal(2000m, view.Model.GetValue("FPlanPclAmount", 0));
        }

        [Fact]
        public void CR4_SaveRefusedUnlessBothPlansMatchTheLoan()
        {
            var ctx = Ctx();
            var view = ctx.OpenBill("SC_Credit");
            view.UpdateValue("FLoanAmount", 1000m);
            view.UpdateValue("FPlanGrantAmount", 600m, 0);
            view.UpdateValue("FPlanPclAmount", 900m, 0);
            Assert.False(view.InvokeOperation("Save"));
            Assert.Contains("计划发放金额合计值应等于借款金额", view.LastMessage());
            Assert.Contains("计划还本金额合计值应等于借款金额", view.LastMessage());
            Assert.Equal(0, Rows(ctx, "SC_Credit"));
            view.UpdateValue("FPlanGrantAmount", 1000m, 0);
            view.UpdateValue("FPlanPclAmount", 1000m, 0);
            Assert.True(view.InvokeOperation("Save"));
            Assert.Equal(1, Rows(ctx, "SC_Credit"));
        }

        [Fact]
        public void CR5_ChangeAgreementRateSavesTheRateEntered()
        {
            var ctx = Ctx();
            Credit(ctx, 1001, "CR001");
            Credit(ctx, 1002, "CR002", rateType: 1);
            var view = ctx.OpenBill("SC_Credit", 1001, OperationStatus.EDIT);
            view.ClickBarItem("tbChangeYearRate");
            var input = Shown(view);
            input.UpdateValue("FYearRate", 4.35m);
            input.ClickButton("FOK");
            Assert.True(input.IsClosed);
            Assert.Equal(4.35m, view.Model.GetValue("FRate"));
            Assert.Equal(4.35m, Convert.ToDecimal(Store.Read(ctx, "SELECT FRate FROM SC_Credit WHERE FID = 1001")[0]["FRate"])); // saved

            var table = ctx.OpenBill("SC_Credit", 1002, OperationStatus.EDIT);
            table.ClickBarItem("tbChangeYearRate");
            Assert.Equal("只支持修改协议利率。", table.LastMessage());
            Assert.Empty(table.ShownForms);
        }

        [Fact]
        public void CR6_GuarantorIsPickedFromTheOrgList()
        {
            var ctx = Ctx();
            ctx.Insert("ORG_OrganizationsForSelect", new { FOrgID = 3, FNumber = "300", FName = "担保公司" });
            var view = ctx.OpenBill("SC_Credit");
            Assert.Null(view.F7("FAssureOrgId")); // the platform's own look-up is cancelled
            var list = Shown(view);
            Assert.Equal("ORG_OrganizationsForSelect", list.OpenParameter.FormId);
            Assert.Single(list.ListRows());
            list.SelectRows(3);
            list.ReturnSelectedRows();
            Assert.Equal("担保公司", view.Model.GetValue("FAssureOrgId"));
        }

        [Fact]
        public void CR7_AccrueInterestOpensTheDialogFromTheBillAndTheList()
        {
            var ctx = Ctx();
            Credit(ctx, 1001, "CR001");
            Credit(ctx, 1002, "CR002");
            var bill = ctx.OpenBill("SC_Credit", 1001, OperationStatus.VIEW);
            bill.ClickBarItem("tbAccruInter");
            Assert.Empty(bill.ShownForms); // without the function permission: silently nothing
            Assert.Empty(bill.Messages);
            ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = "SC_Credit", FPERMITEM = AccruePermission, FORGID = 1 });
            bill.ClickBarItem("tbAccruInter");
            var dialog = Shown(bill);
            Assert.Equal("SC_AccruedInterest", dialog.OpenParameter.FormId);
            Assert.Equal("1001", dialog.OpenParameter.GetCustomParameter("CreditFID"));
            Assert.Equal(Jan1, dialog.Model.GetValue("FStartDate"));

            var list = ctx.OpenList("SC_Credit");
            list.ClickBarItem("tbAccruInter");
            Assert.Equal("请至少选择一条分录再进行预提利息", list.LastMessage());
            list.SelectRows(1001, 1002);
            list.ClickBarItem("tbAccruInter");
            dialog = Shown(list);
            Assert.Equal("1001,1002", dialog.OpenParameter.GetCustomParameter("CreditFID"));
            Assert.Null(dialog.Model.GetValue("FStartDate"));
            Assert.False(dialog.GetControl("FStartDate").Enabled);
        }

        [Fact]
        public void CR8_AccrualBuildsAndSavesOneBorrowInterestBill()
        {
            var ctx = Ctx(AccruePermission);
            Credit(ctx, 1001, "CR001");
            var bill = ctx.OpenBill("SC_Credit", 1001, OperationStatus.EDIT);
            bill.ClickBarItem("tbAccruInter");
            var dialog = Shown(bill);
            dialog.UpdateValue("FEndDate", Jan31);
            Ok(dialog);
            Assert.Contains("信贷单CR001，开始日期", bill.LastMessage());
            Assert.Contains("利息金额310.00", bill.LastMessage()); // 100000 x 31 days x 3.6 / 100 / 360
            Assert.Equal(100, dialog.QueryProgress().Value);
            var saved = Store.Read(ctx, "SELECT * FROM SC_BorrowInterest")[0];
            Assert.Equal("CR001", saved["FCREDITBILLNO"]);
            Assert.Equal((310m, 1m), (Convert.ToDecimal(saved["FPAYTOTALAMOUNTFOR"]), Convert.ToDecimal(saved["FEXCHANGERATE"])));
            Assert.Equal(31, Convert.ToInt32(saved["FInterestDays"]));
            Assert.Equal(3100000m, Convert.ToDecimal(Store.Read(ctx, "SELECT FFACTOR FROM FBORROWINTERESTENTRY").Single()["FFACTOR"]));
            Assert.Equal("借款利息单", ((Kingdee.BOS.Orm.DataEntity.DynamicObject)ctx.OpenBill("SC_BorrowInterest", saved["FID"], OperationStatus.EDIT).Model.GetValue("FBillTypeID"))["Name"]);
            // written back to the credit: the next accrual starts the day after
            Assert.Equal(saved["FBillNo"], Store.Read(ctx, "SELECT FINTERESTNO FROM FCreditInterestEntry").Single()["FINTERESTNO"]);
            Assert.Equal(saved["FBillNo"], bill.Model.GetValue("FINTERESTNO", 0)); // the credit was refreshed
            bill.ClickBarItem("tbAccruInter");
            Assert.Equal(new DateTime(2026, 2, 1), Shown(bill).Model.GetValue("FStartDate"));

            // an interest-free amount with cents: 99,999.50 a day is charged to the cent
            Credit(ctx, 1002, "CR002", free: 0.5m);
            var cents = ctx.OpenBill("SC_Credit", 1002, OperationStatus.EDIT);
            cents.ClickBarItem("tbAccruInter");
            Shown(cents).UpdateValue("FEndDate", Jan31);
            Ok(Shown(cents));
            Assert.Equal(3099984.5m, Convert.ToDecimal(Store.Read(ctx, "SELECT FFACTOR FROM FBORROWINTERESTENTRY").Last()["FFACTOR"]));
        }

        [Fact]
        public void CR8_FromTheListEachCreditIsAccruedOrRefusedWithItsReason()
        {
            var ctx = Ctx(AccruePermission);
            ctx.Insert("SC_BaseRate", new { FID = 1, FRateTable = 1, FCURRENCYID = Seed.CNY, FBeginDate = new DateTime(2025, 1, 1), FRate = 3.1m });
            Credit(ctx, 1001, "CR001", status: "A");
            Credit(ctx, 1002, "CR002", rate: 0m);
            Credit(ctx, 1003, "CR003", rateType: 1, rateTable: 9);
            Credit(ctx, 1004, "CR004", free: 100000m);
            Credit(ctx, 1005, "CR005", rateType: 1, rateTable: 1);
            var list = ctx.OpenList("SC_Credit");
            list.SelectRows(1001, 1002, 1003, 1004, 1005);
            list.ClickBarItem("tbAccruInter");
            var dialog = Shown(list);
            dialog.UpdateValue("FEndDate", Jan31);
            Ok(dialog);
            var lines = list.LastMessage().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(5, lines.Length);
            Assert.Contains("信贷单CR001未审核", lines[0]);
            Assert.Contains("信贷单CR002利率类型为协议利率，利率为0", lines[1]);
            Assert.Contains("信贷单CR003该段区间未设置基准利率", lines[2]);
            Assert.Contains("信贷单CR004计息本金为0", lines[3]);
            Assert.Contains("利息金额266.94", lines[4]); // from the rate table: 100000 x 31 days x 3.1 / 100 / 360
            Assert.Contains("开始日期" + Jan1.ToShortDateString(), lines[4]); // no accrued row yet: from FStartDate
            var saved = Store.Read(ctx, "SELECT FInterestDays, FStopDays FROM SC_BorrowInterest").Single();
            Assert.Equal((31, 0), (Convert.ToInt32(saved["FInterestDays"]), Convert.ToInt32(saved["FStopDays"])));
        }

        [Fact]
        public void CR8_AFailedAccrualShowsItsOwnError()
        {
            var ctx = Ctx(AccruePermission);
            ctx.Insert("SC_Credit", new { FID = 1001, FBillNo = "CR001", FDocumentStatus = "C", FFundsOrgID = 1 }); // no start date
            var list = ctx.OpenList("SC_Credit");
            list.SelectRows(1001);
            list.ClickBarItem("tbAccruInter");
            var dialog = Shown(list);
            dialog.UpdateValue("FEndDate", Jan31);
            dialog.ClickButton("FOK");
            Assert.True(SpinWait.SpinUntil(() => dialog.GetControl("FOK").Enabled, 20000));
            Assert.StartsWith("System.ArgumentOutOfRangeException", dialog.LastMessage());
        }

        [Fact]
        public void CR8_EndBeforeStartOrAPeriodOverlappingAnAccruedOneIsRefused()
        {
            var ctx = Ctx(AccruePermission);
            Credit(ctx, 1001, "CR001");
            InterestEntry(ctx, 1001, "LX001", Jan1, Jan31);
            var bill = ctx.OpenBill("SC_Credit", 1001, OperationStatus.VIEW);
            bill.ClickBarItem("tbAccruInter");
            var dialog = Shown(bill);
            Assert.Equal(new DateTime(2026, 2, 1), dialog.Model.GetValue("FStartDate"));
            dialog.UpdateValue("FEndDate", Jan31);
            dialog.ClickButton("FOK");
            Assert.Equal("结束日期必须大于起始日期", dialog.LastMessage());
            Assert.False(dialog.IsClosed);
            dialog.UpdateValue("FStartDate", new DateTime(2026, 1, 15));
            dialog.UpdateValue("FEndDate", new DateTime(2026, 2, 28));
            Ok(dialog);
            Assert.Contains("信贷单CR001预提期间与借款利息单LX001期间存在交叉", bill.LastMessage());
            Assert.Equal(0, Rows(ctx, "SC_BorrowInterest"));
        }

        [Fact]
        public void CR9_ViewInterestBillsOpensTheirListForTheCredit()
        {
            var ctx = Ctx();
            Credit(ctx, 1001, "CR001");
            Credit(ctx, 1002, "CR002");
            InterestEntry(ctx, 1001, "LX001", Jan1, Jan31);
            var bill = ctx.OpenBill("SC_Credit", 1001, OperationStatus.VIEW);
            bill.ClickBarItem("tbQueryInterest");
            Assert.Equal("没有查看借款利息单的权限", bill.LastMessage());
            ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = "SC_BorrowInterest", FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = 1 });
            bill.ClickBarItem("tbQueryInterest");
            var shown = bill.ShownForms.Single();
            Assert.Equal("SC_BorrowInterest", shown.Parameter.FormId);
            Assert.Equal("'CR001'", shown.Parameter.CustomParams["CreditBillNo"]);
            Assert.Contains("许可", shown.RefusedMessage);

            var list = ctx.OpenList("SC_Credit");
            list.SelectRows(1002);
            list.ClickBarItem("tbQueryInterest");
            Assert.Equal("当前单据没有进行过预提利息！", list.LastMessage());
            var made = ctx.OpenBill("SC_Credit", 1001, OperationStatus.ADDNEW, CreateFrom.Copy); // a copy takes no accrual history
            Assert.True(made.InvokeOperation("Save"));
            made.ClickBarItem("tbQueryInterest");
            Assert.Equal("当前单据没有进行过预提利息！", made.LastMessage());
        }

        [Fact]
        public void CR10_InterestListOpenedForACreditShowsOnlyItsBills()
        {
            var ctx = Ctx();
            ctx.Insert("SC_BorrowInterest", new { FID = 1, FBillNo = "LX001", FCREDITBILLNO = "CR001" }, new { FID = 2, FBillNo = "LX002", FCREDITBILLNO = "CR002" });
            Assert.Equal("LX001", ctx.OpenList("SC_BorrowInterest", ("CreditBillNo", "'CR001'")).ListRows().Single()["FBillNo"]);
            Assert.Equal(2, ctx.OpenList("SC_BorrowInterest").ListRows().Count);
        }

        [Fact]
        public void CR11_CR12_InterestBillShowsRateDecimalsAndOpensItsSourceCredit()
        {
            var ctx = Ctx(ViewPermission);
            Credit(ctx, 1001, "CR001");
            ctx.Insert("SC_BorrowInterest", new { FID = 1, FBillNo = "LX001", FCREDITBILLNO = "CR001", FFundsOrgID = 1, FEXCHANGETYPE = Seed.RateType },
                new { FID = 2, FBillNo = "LX002", FCREDITBILLNO = "CR404", FFundsOrgID = 1 }, new { FID = 3, FBillNo = "LX003", FCREDITBILLNO = "CR001", FFundsOrgID = 2 });
            var bill = ctx.OpenBill("SC_BorrowInterest", 1, OperationStatus.VIEW);
            Assert.Equal(6, ((DecimalFieldAppearance)bill.GetControl("FEXCHANGERATE").ControlAppearance).Scale);
            bill.ClickBarItem("tbQueryCredit");
            var para = Assert.IsType<BillShowParameter>(bill.ShownForms.Single().Parameter);
            Assert.Equal(("SC_Credit", "1001", OperationStatus.VIEW), (para.FormId, Convert.ToString(para.PKey), para.Status));
            Assert.Contains("许可", bill.ShownForms[0].RefusedMessage);

            var list = ctx.OpenList("SC_BorrowInterest");
            list.ClickBarItem("tbQueryCredit");
            Assert.Equal("请选择一条数据再进行联查！", list.LastMessage());
            list.SelectRows(2);
            list.ClickBarItem("tbQueryCredit");
            Assert.Equal("没有来源的信贷单！", list.LastMessage());
            list.SelectRows(3);
            list.ClickBarItem("tbQueryCredit");
            Assert.Equal("没有查看单据的权限！", list.LastMessage());
            Assert.Empty(list.ShownForms);
        }

        [Fact]
        public void CR13_ImageScansFromTheCreditBillAndList()
        {
            var ctx = Ctx();
            Imaging(ctx);
            Credit(ctx, 1001, "CR001");
            Credit(ctx, 1002, "CR002");
            Credit(ctx, 1003, "CR003", scanPoint: 0);
            ctx.OpenBill("SC_Credit", 1001, OperationStatus.VIEW).ClickBarItem("tbBtnCover");
            var sent = Store.Read(ctx, "SELECT * FROM ASC_ScanRequest").Single();
            Assert.Equal(("SC_Credit", "1001", "CR001", "SP01", "张三", "2026-01-01", "100000"),
                (S(sent["FOBJECTTYPEID"]), S(sent["FOBJECTKEYVALUE"]), S(sent["FBILLNO"]), S(sent["FSCAN"]), S(sent["FUSER"]), S(sent["FDATE"]), S(sent["FAMOUNT"])));

            var noPoint = ctx.OpenBill("SC_Credit", 1003, OperationStatus.VIEW);
            noPoint.ClickBarItem("tbBtnCover");
            Assert.Equal("CR003未设置扫描点", noPoint.LastMessage());

            var list = ctx.OpenList("SC_Credit");
            list.ClickBarItem("tbBtnCover"); // nothing selected
            Assert.Equal("请选择需要扫描的单据！", list.LastMessage());
            list.SelectRows(1001, 1002);
            list.ClickBarItem("tbBtnCover");
            Assert.Equal(3, Rows(ctx, "ASC_ScanRequest"));
            Assert.False(TestHost.NewContext().OpenList("SC_Credit").GetMainBarItem("tbBtnCover").Visible);
        }
    }
}
