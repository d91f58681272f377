using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.ServiceHelper;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class PaySettleTests
    {
        const string Bill = "SC_PAYSETTLEBILL", Pay = "FPAYSETTLEBILLENTRY", Settle = "FPAYSETTLEENTRY";

        /// <summary>Settle types (1 cash, 4 bank cat.19, 5 bank cat.20, 6 note, 9 receivable note), default bank
        /// accounts of org 1, the user's cash account, a supplier and a customer with their banks.</summary>
        private static Context NewContext()
        {
            var ctx = TestHost.NewContext();
            ctx.Insert("BD_SETTLETYPE",
                new { FID = 1, FNumber = "JSFS01", FName = "现金", FTYPE = 1, FSETTLECATEGORY = 0, FISDEFAULT = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 4, FNumber = "JSFS04", FName = "电汇", FTYPE = 2, FSETTLECATEGORY = 19, FISDEFAULT = "1", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 5, FNumber = "JSFS05", FName = "网银", FTYPE = 2, FSETTLECATEGORY = 20, FISDEFAULT = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 6, FNumber = "JSFS06", FName = "商业承兑汇票", FTYPE = 3, FSETTLECATEGORY = 0, FISDEFAULT = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 9, FNumber = "JSFS09", FName = "应收票据背书", FTYPE = 3, FSETTLECATEGORY = 0, FISDEFAULT = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 20604, FNumber = "JSFS20604", FName = "结算", FTYPE = 2, FSETTLECATEGORY = 0, FISDEFAULT = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" });
            ctx.Insert("CN_BANKACNT",
                new { FID = 11, FBANKACNTID = 11, FNumber = "6222011", FName = "基本户", FUSEORGID = 1, FACCOUNTTYPE = 1, FISDEFAULTBANK = "1", FInOrOut = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FIsSupBank = 0 },
                new { FID = 12, FBANKACNTID = 12, FNumber = "6222012", FName = "网银户", FUSEORGID = 1, FACCOUNTTYPE = 2, FISDEFAULTBANK = "1", FInOrOut = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FIsSupBank = 1 });
            ctx.Insert("CN_CASHACCOUNT", new { FID = 21, FNumber = "XJ01", FUSEORGID = 1, FDEFCREATORID = 100001 });
            ctx.Insert("WB_BankDetail", new { FID = 41, FNumber = "102100000001", FName = "工行中关村支行", FCountry = "中国", FProvince = "北京", FCity = "北京市", FDistrict = "海淀区", FDistrictCode = "110108" });
            ctx.Insert("WB_BankType", new { FID = 51, FNumber = "ICBC", FName = "工商银行" });
            ctx.Insert("BD_Supplier", new { FSupplierId = 31, FNumber = "S001", FName = "华东供应商", FSETTLETYPEID = 5 });
            ctx.Insert("T_BD_SUPPLIERBANK",
                new { FEntryID = 1, FSupplierId = 31, FSeq = 1, FBankCode = "9001", FBankHolder = "旧户", FOpenBankName = "建行", FISDEFAULT = 0 },
                new { FEntryID = 2, FSupplierId = 31, FSeq = 2, FBankCode = "9002", FBankHolder = "华东供应商", FOpenBankName = "工行中关村支行", FSWIFTCODE = "ICBKCNBJ", FBankTypeRec = 51, FCNAPS = "102100000001", FOpenAddressRec = "北京海淀", FBankDetail = 41, FISDEFAULT = 1 });
            ctx.Insert("T_BD_SUPPLIERFINANCE", new { FEntryID = 1, FSupplierId = 31, FSeq = 1, FPayCurrencyId = Seed.USD });
            ctx.Insert("BD_Customer", new { FCUSTID = 61, FNumber = "C001", FName = "华北客户", FSETTLETYPEID = 4, FTRADINGCURRID = Seed.CNY, FFREEZELIMIT = "" },
                new { FCUSTID = 62, FNumber = "C002", FName = "冻结客户", FFREEZELIMIT = "ReturnMoney" });
            ctx.Insert("T_BD_CUSTBANK", new { FEntryID = 1, FCUSTID = 61, FSeq = 1, FBANKCODE = "8001", FACCOUNTNAME = "华北客户", FOPENBANKNAME = "农行" });
            return ctx;
        }

        /// <summary>Saved bill 1001 of org 1: payment line 2001 (bank account 11, note 71, reconciled) and
        /// settlement lines 3001 (pushed, 100) and 3002.</summary>
        private static Context WithSavedBill(bool blend = true, bool note = true)
        {
            var ctx = NewContext();
            ctx.Insert(Bill, new { FID = 1001, FBillNo = "FKJS001", FDATE = "2026-03-01", FFundsOrgID = 1, FCURRENCYID = Seed.CNY, FRECTUNITTYPE = "BD_Supplier", FRECTUNIT = 31 });
            ctx.Insert(Pay, new { FEntryID = 2001, FID = 1001, FSeq = 1, FSETTLETYPEID = 6, FENTRYBANKACTID = 11, FBILLID = note ? 71 : 0, FAMOUNT = 100, FBLEND = blend ? 1 : 0 });
            ctx.Insert(Settle,
                new { FEntryID = 3001, FID = 1001, FSeq = 1, FSETTLEORGID = 1, FSETTLERELATAMOUNT = 100 },
                new { FEntryID = 3002, FID = 1001, FSeq = 2, FSETTLEORGID = 1, FSETTLERELATAMOUNT = 0 });
            ctx.Insert("CN_BILLPAYABLE", new { FID = 71, FNumber = "PJ001" });
            return ctx;
        }

        private static void Permit(Context ctx, string formId, long org = 1) =>
            ctx.Insert("BOS_Permission", new { FUSERID = 100001, FFORMID = formId, FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = org });

        private static DynamicFormView OpenSaved(Context ctx) => ctx.OpenBill(Bill, 1001, OperationStatus.EDIT);

        private static long Id(DynamicFormView v, string key, int row = 0) => Kingdee.K3.FIN.Core.BillExtension.GetBaseDataID(v.Model, key, row);

        [Fact]
        public void PS1_NewPaymentLinesTakeTheDefaultSettleTypeAndBankAccount()
        {
            var view = NewContext().OpenBill(Bill);
            Assert.Equal(4, Id(view, "FSETTLETYPEID"));
            Assert.Equal(11, Id(view, "FENTRYBANKACTID"));
            view.InvokeOperation("NewEntry", Pay);
            Assert.Equal(4, Id(view, "FSETTLETYPEID", 1));
            Assert.Equal(11, Id(view, "FENTRYBANKACTID", 1));
        }

        [Fact]
        public void PS1_SettleTypeChangeSwapsBankAccountOfAnotherTypeAndFillsTheCashAccount()
        {
            var view = NewContext().OpenBill(Bill);
            view.UpdateValue("FSETTLETYPEID", 5);
            Assert.Equal(12, Id(view, "FENTRYBANKACTID"));
            view.UpdateValue("FSETTLETYPEID", 1);
            Assert.Equal(21, Id(view, "FENTRYCASHACTID"));
        }

        [Fact]
        public void PS2_NewSettlementLineTakesPayeeTypeSettleTypeAndCurrency()
        {
            var view = NewContext().OpenBill(Bill);
            view.UpdateValue("FCURRENCYID", Seed.USD);
            view.InvokeOperation("NewEntry", Settle);
            Assert.Equal("BD_Supplier", view.Model.GetValue("FCONTACTUNITTYPE", 1));
            Assert.Equal(20604, Id(view, "FSETTLETYPEID_S", 1));
            Assert.Equal(Seed.USD, Id(view, "FPAYABLECUR", 1));
        }

        [Fact]
        public void PS3_SupplierPayeeBringsSettleTypeDefaultBankAndPayCurrency()
        {
            var view = NewContext().OpenBill(Bill);
            view.UpdateValue("FRECTUNIT", 31);
            Assert.Equal(5, Id(view, "FSETTLETYPEID"));
            Assert.Equal(12, Id(view, "FENTRYBANKACTID"));
            Assert.Equal("9002", view.Model.GetValue("FOPPOSITEBANKACCOUNT"));
            Assert.Equal("华东供应商", view.Model.GetValue("FOPPOSITECCOUNTNAME"));
            Assert.Equal("工行中关村支行", view.Model.GetValue("FOPPOSITEBANKNAME"));
            Assert.Equal("ICBKCNBJ", view.Model.GetValue("FSWIFTCODE"));
            Assert.Equal(51, Id(view, "FBankTypeRec"));
            Assert.Equal("102100000001", view.Model.GetValue("FCNAPS"));
            Assert.Equal("北京", view.Model.GetValue("FNProvince"));
            Assert.Equal("海淀区", view.Model.GetValue("FNDistrict"));
            Assert.Equal(41, Id(view, "FBankDetail"));
            Assert.Equal(Seed.USD, Id(view, "FCURRENCYID"));
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE"));
            Assert.Equal(6, ((DecimalFieldAppearance)view.GetControl("FEXCHANGERATE").ControlAppearance).Scale);
        }

        [Fact]
        public void PS3_NoteLinesKeepTheirSettleTypeAndTradeBankBillsAreLeftAlone()
        {
            var view = NewContext().OpenBill(Bill);
            view.UpdateValue("FSETTLETYPEID", 6);
            view.UpdateValue("FRECTUNIT", 31);
            Assert.Equal(6, Id(view, "FSETTLETYPEID"));

            var fromBank = NewContext().OpenBill(Bill);
            fromBank.UpdateValue("FISFROMTRADEBANK", true);
            fromBank.UpdateValue("FRECTUNIT", 31);
            Assert.Equal(4, Id(fromBank, "FSETTLETYPEID"));
            Assert.Null(fromBank.Model.GetValue("FOPPOSITEBANKACCOUNT"));
        }

        [Fact]
        public void PS3_CustomerPayeeBringsItsBankAndTradingCurrency()
        {
            var view = NewContext().OpenBill(Bill);
            view.UpdateValue("FCURRENCYID", Seed.USD);
            view.UpdateValue("FRECTUNITTYPE", "BD_Customer");
            view.UpdateValue("FRECTUNIT", 61);
            Assert.Equal("8001", view.Model.GetValue("FOPPOSITEBANKACCOUNT"));
            Assert.Equal("华北客户", view.Model.GetValue("FOPPOSITECCOUNTNAME"));
            Assert.Equal("农行", view.Model.GetValue("FOPPOSITEBANKNAME"));
            Assert.Equal(Seed.CNY, Id(view, "FCURRENCYID"));
            Assert.Equal(1m, view.Model.GetValue("FEXCHANGERATE"));
        }

        [Fact]
        public void PS4_PayeeBankPickerFillsTheCurrentLine()
        {
            var view = NewContext().OpenBill(Bill);
            view.UpdateValue("FRECTUNIT", 31);
            view.F7("FOPPOSITEBANKACCOUNT");
            var shown = view.ShownForms.Single();
            Assert.Equal("CN_OPPBANKINFO", shown.Parameter.FormId);
            Assert.Equal(31L, shown.Parameter.CustomComplexParams["UNITID"]);
            Assert.Equal("BD_Supplier", shown.Parameter.CustomComplexParams["UNITTYPE"]);
            shown.View.ReturnToParentWindow(new Dictionary<string, string> { ["FBANKHOLDER"] = "新户", ["FOPENBANKNAME"] = "招行", ["FBANKCODE"] = "7001", ["FBankTypeRec"] = "51", ["FCNAPS"] = "308", ["FSwiftCode"] = "CMBCCNBS", ["FBankDetail"] = "41" });
            shown.View.Close();
            Assert.Equal("7001", view.Model.GetValue("FOPPOSITEBANKACCOUNT"));
            Assert.Equal("新户", view.Model.GetValue("FOPPOSITECCOUNTNAME"));
            Assert.Equal("招行", view.Model.GetValue("FOPPOSITEBANKNAME"));
            Assert.Equal("CMBCCNBS", view.Model.GetValue("FSWIFTCODE"));
            Assert.Equal("308", view.Model.GetValue("FCNAPS"));
            Assert.Equal("北京市", view.Model.GetValue("FNCity"));
            Assert.Equal(41, Id(view, "FBankDetail"));
        }

        [Fact]
        public void PS5_SettlementOrgSetsMainBookAndTheRateFollowsCurrencyAndDate()
        {
            var ctx = NewContext();
            ctx.Insert("BD_Rate", new { FCYFORID = Seed.USD, FCYTOID = Seed.CNY, FRATETYPEID = Seed.RateType, FBEGDATE = "2025-01-01", FENDDATE = "2025-12-31", FEXCHANGERATE = 7.0m });
            var view = ctx.OpenBill(Bill);
            view.UpdateValue("FCONTACTUNITTYPE", "BD_Supplier", 0);
            view.UpdateValue("FCONTACTUNIT", 31, 0);
            Assert.Equal(31, Id(view, "FCONTACTUNIT"));
            view.UpdateValue("FSETTLEORGID", 2, 0);
            Assert.Equal(0, Id(view, "FCONTACTUNIT"));
            Assert.Equal(Seed.CNY, Id(view, "FPAYABLEMAINBOOKID"));
            Assert.Equal(Seed.RateType, Id(view, "FPAYABLEEXCHANGETYPE"));
            Assert.Equal(Seed.CNY, Id(view, "FPAYABLECUR"));
            Assert.Equal(1m, view.Model.GetValue("FPAYABLERATE"));
            view.UpdateValue("FPAYABLECUR", Seed.USD, 0);
            Assert.Equal(7.1m, view.Model.GetValue("FPAYABLERATE"));
            view.UpdateValue("FDATE", new System.DateTime(2025, 6, 1));
            Assert.Equal(7.0m, view.Model.GetValue("FPAYABLERATE"));
            Assert.False(view.GetControl("FPAYABLERATE").Enabled);
            Assert.Equal(6, ((DecimalFieldAppearance)view.GetControl("FPAYABLERATE").ControlAppearance).Scale);
        }

        [Fact]
        public void PS6_FundsOrgLookUpListsPermittedCashierStartedOrgs()
        {
            var ctx = NewContext();
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "未启用" });
            var ids = new System.Func<long[]>(() => ctx.OpenBill(Bill).F7("FFundsOrgID").Select(r => System.Convert.ToInt64(r["FOrgID"])).ToArray());
            Assert.Equal(new long[] { 1, 2 }, ids());
            Permit(ctx, Bill, 2);
            Assert.Equal(new long[] { 2 }, ids());
        }

        [Fact]
        public void PS6_NoteLookUpsFollowTheSettleType()
        {
            var ctx = NewContext();
            ctx.Insert("CN_BILLRECEIVABLE",
                new { FID = 81, FSETTLESTATUS = 0, FDOCUMENTSTATUS = "C", FISTRUST = "0", FISPLEDGE = "0", FCURRENCYID = Seed.CNY, FPAYORGID = 1 },
                new { FID = 82, FSETTLESTATUS = 0, FDOCUMENTSTATUS = "C", FISTRUST = "1", FISPLEDGE = "0", FCURRENCYID = Seed.CNY, FPAYORGID = 1 });
            ctx.Insert("CN_BILLPAYABLE",
                new { FID = 71, FSETTLESTATUS = 0, FPARLEFTAMOUNTFOR = 50, FCURRENCYID = Seed.CNY, FCONTACTUNITTYPE = "BD_Supplier", FCONTACTUNIT = 31, FPAYORGID = 1, FSETTLEORGID = 1 },
                new { FID = 72, FSETTLESTATUS = 2, FPARLEFTAMOUNTFOR = 50, FCURRENCYID = Seed.CNY, FCONTACTUNITTYPE = "BD_Supplier", FCONTACTUNIT = 31, FPAYORGID = 1, FSETTLEORGID = 1 },
                new { FID = 73, FSETTLESTATUS = 0, FPARLEFTAMOUNTFOR = 50, FCURRENCYID = Seed.CNY, FCONTACTUNITTYPE = "BD_Supplier", FCONTACTUNIT = 99, FPAYORGID = 1, FSETTLEORGID = 1 });
            var view = ctx.OpenBill(Bill);
            System.Func<string, long[]> ids = key => view.F7(key).Select(r => System.Convert.ToInt64(r["FID"])).ToArray();
            Assert.Equal(3, ids("FBILLID").Length);
            view.UpdateValue("FRECTUNIT", 31);
            view.UpdateValue("FCURRENCYID", Seed.CNY);
            view.UpdateValue("FSETTLETYPEID", 6);
            Assert.Equal(new long[] { 71 }, ids("FBILLID"));
            view.UpdateValue("FSETTLETYPEID", 9);
            Assert.Equal(new long[] { 81 }, ids("FRECEIVEBLEBILLID"));
        }

        [Fact]
        public void PS6_PayeeAndBankAccountLookUps()
        {
            var view = NewContext().OpenBill(Bill);
            Assert.Equal(new long[] { 11 }, view.F7("FENTRYBANKACTID").Select(r => System.Convert.ToInt64(r["FID"])).ToArray());
            view.UpdateValue("FRECTUNITTYPE", "BD_Customer");
            Assert.Equal(new long[] { 61 }, view.F7("FRECTUNIT").Select(r => System.Convert.ToInt64(r["FCUSTID"])).ToArray());
        }

        [Fact]
        public void PS7_PushedSettlementLineCannotBeDeleted()
        {
            var view = OpenSaved(WithSavedBill());
            Assert.False(view.InvokeOperation("DeleteEntry", Settle, 0));
            Assert.Equal("该分录已下推过，不允许删除!", view.LastMessage());
            Assert.True(view.InvokeOperation("DeleteEntry", Settle, 1));
            Assert.Equal(1, view.Model.GetEntryRowCount(Settle));
        }

        [Fact]
        public void PS8_PushLocksTheSettlementLineFields()
        {
            var view = OpenSaved(WithSavedBill());
            view.ClickBarItem("tbPushPayBill");
            foreach (var key in new[] { "FSETTLEORGID", "FCONTACTUNITTYPE", "FCONTACTUNIT", "FSETTLETYPEID_S", "FSETTLEAMOUNT", "FCOMMENT", "FPAYAMOUNTFOR" })
                Assert.False(view.GetControl(key).Enabled);
        }

        [Fact]
        public void PS9_AccountBalanceOfTheLineBankAccount()
        {
            var ctx = NewContext();
            Store.EnsureTable(ctx, "BD_Currency", new[] { "FSysmbol" });
            Store.Execute(ctx, "UPDATE BD_Currency SET FSysmbol = '￥' WHERE FCURRENCYID = 1");
            ctx.Insert("CN_BankAcntBalance", new { FORGID = 1, FBANKACNTID = 11, FCURRENCYID = Seed.CNY, FAMOUNT = 5000 });
            ctx.Insert("WB_BankBalance", new { FACCNO = "6222012", FCURRENCYCODE = "CNY", FBALANCE = 800 });
            var view = ctx.OpenBill(Bill);
            view.ClickEntryBarItem(Pay, "tbQueryAcntBalance");
            Assert.Equal("账户余额： ￥, 5000  ", view.LastMessage());
            view.UpdateValue("FSETTLETYPEID", 5);
            view.ClickEntryBarItem(Pay, "tbQueryAcntBalance");
            Assert.Equal("账户余额： ￥, 800  ", view.LastMessage());
        }

        [Fact]
        public void PS9_BalanceNeedsABankAccountAndACurrency()
        {
            var view = NewContext().OpenBill(Bill);
            view.UpdateValue("FCURRENCYID", null);
            view.ClickEntryBarItem(Pay, "tbQueryAcntBalance");
            Assert.Equal("请选择币别", view.LastMessage());
            view.UpdateValue("FENTRYBANKACTID", null);
            view.ClickEntryBarItem(Pay, "tbQueryAcntBalance");
            Assert.Equal("请定位到具体的银行账号分录行，才能查询银行账号余额", view.LastMessage());
        }

        [Fact]
        public void PS10_ReconciliationRecordsOfTheLine()
        {
            var ctx = WithSavedBill();
            var view = OpenSaved(ctx);
            view.ClickBarItem("tbQueryBlend");
            Assert.Equal("没有查看勾兑记录的权限！", view.LastMessage());
            Permit(ctx, "CN_BLENDDATA");
            view.ClickBarItem("tbQueryBlend");
            var shown = view.ShownForms.Single();
            Assert.Equal("CN_BLENDDATA", shown.Parameter.FormId);
            Assert.Equal("2001", shown.Parameter.CustomParams["SRCENTRYID"]);

            var notBlended = WithSavedBill(blend: false);
            Permit(notBlended, "CN_BLENDDATA");
            view = OpenSaved(notBlended);
            view.ClickBarItem("tbQueryBlend");
            Assert.Equal("当前选中分录行没有勾对！", view.LastMessage());
        }

        [Fact]
        public void PS11_NotesUsedByTheBill()
        {
            var ctx = WithSavedBill();
            var view = OpenSaved(ctx);
            view.ClickBarItem("tbQueryBill");
            Assert.Equal("没有查看票据的权限！", view.LastMessage());
            Permit(ctx, "CN_BILLPAYABLE");
            view.ClickBarItem("tbQueryBill");
            var shown = view.ShownForms.Single();
            Assert.Equal("CN_BILLPAYABLE", shown.Parameter.FormId);
            Assert.Equal("71", shown.Parameter.CustomParams["BillPrimaryKeys"]);

            var noNote = WithSavedBill(note: false);
            Permit(noNote, "CN_BILLPAYABLE");
            view = OpenSaved(noNote);
            view.ClickBarItem("tbQueryBill");
            Assert.Equal("当前单据没有使用的票据！", view.LastMessage());
        }

        [Fact]
        public void PS12_BankReceiptOfTheBill()
        {
            var view = OpenSaved(WithSavedBill());
            view.ClickBarItem("tbQueryReceiptBill");
            var shown = view.ShownForms.Single();
            Assert.Equal("WB_RecBankTradeDetail", shown.Parameter.FormId);
            Assert.Equal("1001", shown.Parameter.CustomParams["SRCBILLID"]);
        }

        [Fact]
        public void PS13_ListShowsTheGivenEntriesAndLinksOneSelectedRow()
        {
            var ctx = WithSavedBill();
            ctx.Insert(Bill, new { FID = 1002, FBillNo = "FKJS002", FFundsOrgID = 1 });
            ctx.Insert(Pay, new { FEntryID = 2002, FID = 1002, FSeq = 1 });
            Permit(ctx, "CN_BILLPAYABLE");
            Permit(ctx, "CN_BLENDDATA");
            var list = ctx.OpenList(Bill, ("BillPrimaryKeys", "2001, x"));
            Assert.Equal(new long[] { 1001 }, list.ListRows().Select(r => System.Convert.ToInt64(r["FID"])).ToArray());
            list.ClickBarItem("tbQueryBill");
            Assert.Equal("请选择一条分录再进行联查！", list.LastMessage());
            list.SelectRows(1001);
            list.ClickBarItem("tbQueryBill");
            list.ClickBarItem("tbQueryBlend");
            list.ClickBarItem("tbQueryReceiptBill");
            Assert.Equal(new[] { "CN_BILLPAYABLE", "CN_BLENDDATA", "WB_RecBankTradeDetail" }, list.ShownForms.Select(f => f.Parameter.FormId).ToArray());
            Assert.Equal("71", list.ShownForms[0].Parameter.CustomParams["BillPrimaryKeys"]);
            Assert.Equal("2001", list.ShownForms[1].Parameter.CustomParams["SRCENTRYID"]);
        }
    }
}
