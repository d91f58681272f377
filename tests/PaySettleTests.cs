/*
 * Tests for the pay-settle bill, which has a payment entry (Pay) and a settlement entry (Settle).
 * NewContext holds settle types, org 1's bank accounts, a cash account and payees with banks.
 * WithSavedBill adds saved bill 1001, which tests open in edit through OpenSaved. The tests check
 * defaults and cascades when head or line values change, look-up lists, delete and push locks,
 * balance messages, and the forms that the query buttons open from the bill and from its list.
 * Permit grants the view rights that some of those buttons need.
 */
using System;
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
        /// <summary>
        /// Fields such as FSETTLETYPEID and FENTRYBANKACTID sit on the Pay entry. FSETTLETYPEID_S,
        /// FCONTACTUNIT and FPAYABLECUR sit on the Settle entry, as the NewEntry calls in PS1 and
        /// PS2 show.
        /// </summary>
        const string Bill = "SC_PAYSETTLEBILL", Pay = "FPAYSETTLEBILLENTRY", Settle = "FPAYSETTLEENTRY";

        /// <summary>Settle types (1 cash, 4/5 bank of category 19/20, 6/9 notes), org 1's default bank accounts,
        /// the user's cash account, a supplier and customers with banks.</summary>
        private static Context NewContext()
        {
            var ctx = TestHost.NewContext();
            // Each tuple is (id, type, category). Only 4 is a default, so new payment lines take
            // 4. Id 20604 is not a default, yet PS2 expects it on a new settlement line.
            foreach (var (id, type, cat) in new[] { (1, 1, 0), (4, 2, 19), (5, 2, 20), (6, 3, 0), (9, 3, 0), (20604, 2, 0) })
                ctx.Insert("BD_SETTLETYPE", new { FID = id, FNumber = "JSFS" + id, FTYPE = type, FSETTLECATEGORY = cat, FISDEFAULT = id == 4 ? "1" : "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" });
            // Both accounts are defaults of org 1. Their numbers are "6222011" and "6222012".
            // FIsSupBank = type − 1, so 11 gets 0 and 12 gets 1, which is why PS9 reads 12's
            // balance from WB_BankBalance.
            foreach (var (id, type) in new[] { (11, 1), (12, 2) })
                ctx.Insert("CN_BANKACNT", new { FID = id, FBANKACNTID = id, FNumber = "62220" + id, FUSEORGID = 1, FACCOUNTTYPE = type, FISDEFAULTBANK = "1", FInOrOut = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FIsSupBank = type - 1 });
            // Cash account 21 has FDEFCREATORID 100001, the same user id Permit writes. It fills
            // FENTRYCASHACTID when the settle type is cash.
            ctx.Insert("CN_CASHACCOUNT", new { FID = 21, FUSEORGID = 1, FDEFCREATORID = 100001 });
            // Bank detail 41 supplies the province, city and district that show up in FNProvince,
            // FNCity and FNDistrict.
            ctx.Insert("WB_BankDetail", new { FID = 41, FProvince = "北京", FCity = "北京市", FDistrict = "海淀区" });
            ctx.Insert("WB_BankType", new { FID = 51 });
            // Supplier 31 brings settle type 5. Supplier 32 has no settle type and no bank rows,
            // so choosing it empties the bank fields in PS3.
            ctx.Insert("BD_Supplier", new { FSupplierId = 31, FSETTLETYPEID = 5 }, new { FSupplierId = 32 });
            // Entry 2 is the default bank. Entry 1 has only an account number, which PS4's second
            // pick relies on.
            ctx.Insert("T_BD_SUPPLIERBANK",
                new { FEntryID = 1, FSupplierId = 31, FSeq = 1, FBankCode = "9001", FISDEFAULT = 0 },
                new { FEntryID = 2, FSupplierId = 31, FSeq = 2, FBankCode = "9002", FBankHolder = "华东", FOpenBankName = "工行", FSWIFTCODE = "ICBK", FBankTypeRec = 51, FCNAPS = "1021", FBankDetail = 41, FISDEFAULT = 1 });
            // USD as supplier 31's pay currency is what moves the bill to USD at rate 7.1 in PS3.
            ctx.Insert("T_BD_SUPPLIERFINANCE", new { FEntryID = 1, FSupplierId = 31, FSeq = 1, FPayCurrencyId = Seed.USD });
            // Customer 61 brings settle type 4 and CNY. Customer 62 differs only in FFREEZELIMIT
            // "ReturnMoney", and PS6 expects it to be missing from the payee look-up.
            ctx.Insert("BD_Customer", new { FCUSTID = 61, FSETTLETYPEID = 4, FTRADINGCURRID = Seed.CNY, FFREEZELIMIT = "" },
                new { FCUSTID = 62, FFREEZELIMIT = "ReturnMoney" });
            ctx.Insert("T_BD_CUSTBANK", new { FEntryID = 1, FCUSTID = 61, FSeq = 1, FBANKCODE = "8001", FACCOUNTNAME = "华北", FOPENBANKNAME = "农行" });
            return ctx;
        }

        /// <summary>Saved bill 1001: payment line 2001 (note 71, reconciled), settlement lines 3001 (pushed) and 3002.</summary>
        private static Context WithSavedBill(bool blend = true, bool note = true)
        {
            var ctx = NewContext();
            ctx.Insert(Bill, new { FID = 1001, FDATE = "2026-03-01", FFundsOrgID = 1, FCURRENCYID = Seed.CNY, FRECTUNITTYPE = "BD_Supplier", FRECTUNIT = 31 });
            ctx.Insert(Pay, new { FEntryID = 2001, FID = 1001, FSeq = 1, FSETTLETYPEID = 6, FENTRYBANKACTID = 11, FBILLID = note ? 71 : 0, FBLEND = blend ? 1 : 0 });
            ctx.Insert(Settle, new { FEntryID = 3001, FID = 1001, FSeq = 1, FSETTLERELATAMOUNT = 100 }, new { FEntryID = 3002, FID = 1001, FSeq = 2, FSETTLERELATAMOUNT = 0 });
            // Payable note 71 exists, so the tbQueryBill button can pass its id.
            ctx.Insert("CN_BILLPAYABLE", new { FID = 71 });
            return ctx;
        }

        /// <summary>
        /// Inserts one permission row for user 100001 on a form and org, with org 1 as the default.
        /// </summary>
        private static void Permit(Context ctx, string formId, long org = 1) =>
            ctx.Insert("BOS_Permission", new { FUSERID = 100001, FFORMID = formId, FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = org });

        private static DynamicFormView OpenSaved(Context ctx) => ctx.OpenBill(Bill, 1001, OperationStatus.EDIT);

        /// <summary>
        /// string.Join writes null values as empty text, so "||" means three empty fields.
        /// </summary>
        private static string Vals(DynamicFormView v, params string[] keys) => string.Join("|", keys.Select(k => v.Model.GetValue(k)));

        private static long[] Ids(IEnumerable<Kingdee.BOS.Orm.DataEntity.DynamicObject> rows, string pk) => rows.Select(r => Convert.ToInt64(r[pk])).ToArray();

        /// <summary>
        /// The Kingdee.K3.FIN.Core namespace is not imported in this file, so the call is fully
        /// qualified. An empty field reads as 0, which PS5 asserts.
        /// </summary>
        private static long Id(DynamicFormView v, string key, int row = 0) => Kingdee.K3.FIN.Core.BillExtension.GetBaseDataID(v.Model, key, row);

        [Fact]
        public void PS1_PaymentLinesTakeDefaultSettleTypeAndTheAccountOfItsType()
        {
            var view = NewContext().OpenBill(Bill);
            // Row 0 exists on open. It takes default settle type 4 and account 11. Settle type 5
            // switches the account to 12, and cash settle type 1 fills cash account 21.
            Assert.Equal(4, Id(view, "FSETTLETYPEID"));
            Assert.Equal(11, Id(view, "FENTRYBANKACTID"));
            view.InvokeOperation("NewEntry", Pay);
            Assert.Equal(4, Id(view, "FSETTLETYPEID", 1));
            Assert.Equal(11, Id(view, "FENTRYBANKACTID", 1));
            view.UpdateValue("FSETTLETYPEID", 5);
            Assert.Equal(12, Id(view, "FENTRYBANKACTID"));
            view.UpdateValue("FSETTLETYPEID", 1);
            Assert.Equal(21, Id(view, "FENTRYCASHACTID"));
        }

        [Fact]
        public void PS2_NewSettlementLineTakesPayeeTypeSettleTypeAndCurrency()
        {
            var view = NewContext().OpenBill(Bill);
            // The currency is set before NewEntry, so the new settlement line copies USD into
            // FPAYABLECUR.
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
            // Choosing supplier 31 sets settle type 5, which re-picks account 12. It also fills
            // the bank fields from bank entry 2 and its bank detail, and moves the currency to USD
            // at 7.1 with scale 6.
            view.UpdateValue("FRECTUNIT", 31);
            Assert.Equal(5, Id(view, "FSETTLETYPEID"));
            Assert.Equal(12, Id(view, "FENTRYBANKACTID"));
            Assert.Equal("9002", view.Model.GetValue("FOPPOSITEBANKACCOUNT"));
            Assert.Equal("华东|工行|ICBK|1021|北京|海淀区", Vals(view, "FOPPOSITECCOUNTNAME", "FOPPOSITEBANKNAME", "FSWIFTCODE", "FCNAPS", "FNProvince", "FNDistrict"));
            Assert.Equal(51, Id(view, "FBankTypeRec"));
            Assert.Equal(41, Id(view, "FBankDetail"));
            Assert.Equal(Seed.USD, Id(view, "FCURRENCYID"));
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE"));
            Assert.Equal(6, ((DecimalFieldAppearance)view.GetControl("FEXCHANGERATE").ControlAppearance).Scale);
            // Supplier 32 has no bank rows, so all three bank fields become empty.
            view.UpdateValue("FRECTUNIT", 32);
            Assert.Equal("||", Vals(view, "FOPPOSITEBANKACCOUNT", "FOPPOSITECCOUNTNAME", "FOPPOSITEBANKNAME"));
        }

        [Fact]
        public void PS3_NoteLinesKeepTheirSettleTypeAndTradeBankBillsAreLeftAlone()
        {
            var view = NewContext().OpenBill(Bill);
            // Note settle type 6 must survive a payee whose own settle type is 5.
            view.UpdateValue("FSETTLETYPEID", 6);
            view.UpdateValue("FRECTUNIT", 31);
            Assert.Equal(6, Id(view, "FSETTLETYPEID"));

            var fromBank = NewContext().OpenBill(Bill);
            // With FISFROMTRADEBANK set, the payee change refills nothing: default settle type 4
            // stays and the bank account stays null.
            fromBank.UpdateValue("FISFROMTRADEBANK", true);
            fromBank.UpdateValue("FRECTUNIT", 31);
            Assert.Equal(4, Id(fromBank, "FSETTLETYPEID"));
            Assert.Null(fromBank.Model.GetValue("FOPPOSITEBANKACCOUNT"));
        }

        [Fact]
        public void PS3_CustomerPayeeBringsItsBankAndTradingCurrency()
        {
            var view = NewContext().OpenBill(Bill);
            // USD is set first so that the customer's CNY trading currency visibly replaces it and
            // brings rate 1.
            view.UpdateValue("FCURRENCYID", Seed.USD);
            view.UpdateValue("FRECTUNITTYPE", "BD_Customer");
            view.UpdateValue("FRECTUNIT", 61);
            Assert.Equal("8001|华北|农行", Vals(view, "FOPPOSITEBANKACCOUNT", "FOPPOSITECCOUNTNAME", "FOPPOSITEBANKNAME"));
            Assert.Equal(Seed.CNY, Id(view, "FCURRENCYID"));
            Assert.Equal(1m, view.Model.GetValue("FEXCHANGERATE"));
        }

        [Fact]
        public void PS4_PayeeBankPickerFillsTheCurrentLine()
        {
            var ctx = NewContext();
            // The extra bank row has no FISDEFAULT. By FSeq it becomes row 2 of the picker, which
            // is the row selected below.
            ctx.Insert("T_BD_SUPPLIERBANK", new { FEntryID = 3, FSupplierId = 31, FSeq = 3, FBankCode = "7001", FBankHolder = "新户", FOpenBankName = "招行", FSWIFTCODE = "CMBC", FBankTypeRec = 51, FCNAPS = "308", FBankDetail = 41 });
            var view = ctx.OpenBill(Bill);
            view.UpdateValue("FRECTUNIT", 31);
            // F7 on the text field opens CN_OPPBANKINFO with the payee type in UNITTYPE. FBTNOK
            // writes the current picker row back to the line.
            view.F7("FOPPOSITEBANKACCOUNT");
            var shown = view.ShownForms.Single();
            Assert.Equal("CN_OPPBANKINFO", shown.Parameter.FormId);
            Assert.Equal("BD_Supplier", shown.Parameter.CustomComplexParams["UNITTYPE"]);
            shown.View.Model.SetEntryCurrentRowIndex("FEntity", 2);
            shown.View.ClickButton("FBTNOK");
            Assert.Equal("7001|新户|招行|CMBC|308|北京市", Vals(view, "FOPPOSITEBANKACCOUNT", "FOPPOSITECCOUNTNAME", "FOPPOSITEBANKNAME", "FSWIFTCODE", "FCNAPS", "FNCity"));
            Assert.Equal(41, Id(view, "FBankDetail"));
            // a row with the account number only leaves nothing of the row picked before
            view.F7("FOPPOSITEBANKACCOUNT");
            // OK is clicked without moving the row, so the picker's first row, "9001", is taken.
            // Every other field must be emptied rather than keep 7001's values.
            view.ShownForms.Last().View.ClickButton("FBTNOK");
            Assert.Equal("9001|||||", Vals(view, "FOPPOSITEBANKACCOUNT", "FOPPOSITECCOUNTNAME", "FOPPOSITEBANKNAME", "FSWIFTCODE", "FCNAPS", "FBankTypeRec"));
        }

        [Fact]
        public void PS5_SettlementOrgSetsMainBookAndTheRateFollowsCurrencyAndDate()
        {
            var ctx = NewContext();
            // This rate row covers a date range that the later FDATE change falls into. Before
            // that change, the USD rate is 7.1.
            ctx.Insert("BD_Rate", new { FCYFORID = Seed.USD, FCYTOID = Seed.CNY, FRATETYPEID = Seed.RateType, FBEGDATE = "2025-01-01", FENDDATE = "2025-12-31", FEXCHANGERATE = 7.0m });
            var view = ctx.OpenBill(Bill);
            view.UpdateValue("FCONTACTUNITTYPE", "BD_Supplier", 0);
            view.UpdateValue("FCONTACTUNIT", 31, 0);
            Assert.Equal(31, Id(view, "FCONTACTUNIT"));
            // Changing the settlement org clears the line's contact unit and resets main book,
            // rate type and currency to CNY, with rate 1. The rate control stays disabled with
            // scale 6.
            view.UpdateValue("FSETTLEORGID", 2, 0);
            Assert.Equal(0, Id(view, "FCONTACTUNIT"));
            Assert.Equal(Seed.CNY, Id(view, "FPAYABLEMAINBOOKID"));
            Assert.Equal(Seed.RateType, Id(view, "FPAYABLEEXCHANGETYPE"));
            Assert.Equal(Seed.CNY, Id(view, "FPAYABLECUR"));
            Assert.Equal(1m, view.Model.GetValue("FPAYABLERATE"));
            view.UpdateValue("FPAYABLECUR", Seed.USD, 0);
            Assert.Equal(7.1m, view.Model.GetValue("FPAYABLERATE"));
            view.UpdateValue("FDATE", new DateTime(2025, 6, 1));
            Assert.Equal(7.0m, view.Model.GetValue("FPAYABLERATE"));
            Assert.False(view.GetControl("FPAYABLERATE").Enabled);
            Assert.Equal(6, ((DecimalFieldAppearance)view.GetControl("FPAYABLERATE").ControlAppearance).Scale);
        }

        [Fact]
        public void PS6_OrgBankAccountAndPayeeLookUps()
        {
            var ctx = NewContext();
            ctx.Insert("ORG_Organizations", new { FOrgID = 3 });
            // Each call opens a new bill, so the look-up sees permission rows inserted between
            // calls. Org 3 is never listed, and after Permit for org 2 only org 2 remains.
            var ids = new Func<long[]>(() => Ids(ctx.OpenBill(Bill).F7("FFundsOrgID"), "FOrgID"));
            Assert.Equal(new long[] { 1, 2 }, ids());
            Permit(ctx, Bill, 2);
            Assert.Equal(new long[] { 2 }, ids());
            var view = ctx.OpenBill(Bill);
            // Only account 11 of org 1's two default accounts is offered to the default line. The
            // customer look-up leaves out frozen customer 62.
            Assert.Equal(new long[] { 11 }, Ids(view.F7("FENTRYBANKACTID"), "FID"));
            view.UpdateValue("FRECTUNITTYPE", "BD_Customer");
            Assert.Equal(new long[] { 61 }, Ids(view.F7("FRECTUNIT"), "FCUSTID"));
        }

        [Fact]
        public void PS6_NoteLookUpsFollowTheSettleType()
        {
            var ctx = NewContext();
            // Receivable notes 81 and 82 differ only in FISTRUST. Payable notes 72 and 73 differ
            // from 71 in settle status and in contact unit.
            foreach (var (id, trust) in new[] { (81, "0"), (82, "1") })
                ctx.Insert("CN_BILLRECEIVABLE", new { FID = id, FSETTLESTATUS = 0, FDOCUMENTSTATUS = "C", FISTRUST = trust, FISPLEDGE = "0", FCURRENCYID = Seed.CNY, FPAYORGID = 1 });
            foreach (var (id, status, unit) in new[] { (71, 0, 31), (72, 2, 31), (73, 0, 99) })
                ctx.Insert("CN_BILLPAYABLE", new { FID = id, FSETTLESTATUS = status, FPARLEFTAMOUNTFOR = 50, FCURRENCYID = Seed.CNY, FCONTACTUNITTYPE = "BD_Supplier", FCONTACTUNIT = unit, FPAYORGID = 1, FSETTLEORGID = 1 });
            var view = ctx.OpenBill(Bill);
            Func<string, long[]> ids = key => Ids(view.F7(key), "FID");
            // Before payee, currency and note settle type are set, all three payable notes are
            // listed. Afterwards only 71 matches. Settle type 9 switches to the receivable
            // look-up, which lists 81 and not trusted note 82.
            Assert.Equal(3, ids("FBILLID").Length);
            view.UpdateValue("FRECTUNIT", 31);
            view.UpdateValue("FCURRENCYID", Seed.CNY);
            view.UpdateValue("FSETTLETYPEID", 6);
            Assert.Equal(new long[] { 71 }, ids("FBILLID"));
            view.UpdateValue("FSETTLETYPEID", 9);
            Assert.Equal(new long[] { 81 }, ids("FRECEIVEBLEBILLID"));
        }

        [Fact]
        public void PS7_PushedSettlementLineCannotBeDeleted()
        {
            var view = OpenSaved(WithSavedBill());
            // Row 0 is 3001 (relate amount 100), so its delete is refused with the pushed message.
            // Row 1 is 3002 (amount 0), so it deletes and leaves one row.
            Assert.False(view.InvokeOperation("DeleteEntry", Settle, 0));
            Assert.Equal("该分录已下推过，不允许删除!", view.LastMessage());
            Assert.True(view.InvokeOperation("DeleteEntry", Settle, 1));
            Assert.Equal(1, view.Model.GetEntryRowCount(Settle));
        }

        [Fact]
        public void PS8_PushLocksTheSettlementLineFields()
        {
            var view = OpenSaved(WithSavedBill());
            // After the push, every listed settlement field must be disabled.
            view.ClickBarItem("tbPushPayBill");
            foreach (var key in new[] { "FSETTLEORGID", "FCONTACTUNITTYPE", "FCONTACTUNIT", "FSETTLETYPEID_S", "FSETTLEAMOUNT", "FCOMMENT", "FPAYAMOUNTFOR" })
                Assert.False(view.GetControl(key).Enabled);
        }

        [Fact]
        public void PS9_AccountBalanceOfTheLineBankAccount()
        {
            var ctx = NewContext();
            // EnsureTable makes sure the FSysmbol column exists before the UPDATE writes "￥" to
            // currency 1.
            Store.EnsureTable(ctx, "BD_Currency", new[] { "FSysmbol" });
            Store.Execute(ctx, "UPDATE BD_Currency SET FSysmbol = '￥' WHERE FCURRENCYID = 1");
            ctx.Insert("CN_BankAcntBalance", new { FORGID = 1, FBANKACNTID = 11, FCURRENCYID = Seed.CNY, FAMOUNT = 5000 });
            ctx.Insert("WB_BankBalance", new { FACCNO = "6222012", FCURRENCYCODE = "CNY", FBALANCE = 800 });
            var view = ctx.OpenBill(Bill);
            // Account 11 (FIsSupBank 0) reads 5000 from CN_BankAcntBalance. Settle type 5 switches
            // the line to account 12, which reads 800 from WB_BankBalance by "6222012" and "CNY".
            // With both currency and account cleared, the missing-account message is the one
            // shown.
            Func<string> balance = () => { view.ClickEntryBarItem(Pay, "tbQueryAcntBalance"); return view.LastMessage(); };
            Assert.Equal("账户余额： ￥, 5000  ", balance());
            view.UpdateValue("FSETTLETYPEID", 5);
            Assert.Equal("账户余额： ￥, 800  ", balance());
            view.UpdateValue("FCURRENCYID", null);
            Assert.Equal("请选择币别", balance());
            view.UpdateValue("FENTRYBANKACTID", null);
            Assert.Equal("请定位到具体的银行账号分录行，才能查询银行账号余额", balance());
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
            // The notes button needs CN_BILLPAYABLE rights and passes note 71 as BillPrimaryKeys.
            // A line with FBILLID 0 yields the no-note message.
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
            // The bank receipt button opens its form with no permission row, passing bill id 1001.
            view.ClickBarItem("tbQueryReceiptBill");
            var shown = view.ShownForms.Single();
            Assert.Equal("WB_RecBankTradeDetail", shown.Parameter.FormId);
            Assert.Equal("1001", shown.Parameter.CustomParams["SRCBILLID"]);
        }

        [Fact]
        public void PS13_ListShowsTheGivenEntriesAndLinksOneSelectedRow()
        {
            var ctx = WithSavedBill();
            ctx.Insert(Bill, new { FID = 1002, FFundsOrgID = 1 });
            ctx.Insert(Pay, new { FEntryID = 2002, FID = 1002, FSeq = 1 });
            Permit(ctx, "CN_BILLPAYABLE");
            Permit(ctx, "CN_BLENDDATA");
            // The list is limited by entry ids "2001, x". It must show only bill 1001 and tolerate
            // the "x" token, and bill 1002 with entry 2002 stays out. The buttons refuse until a
            // row is selected. After that, the three forms open in click order, each with its own
            // parameter.
            var list = ctx.OpenList(Bill, ("BillPrimaryKeys", "2001, x"));
            Assert.Equal(new long[] { 1001 }, Ids(list.ListRows(), "FID"));
            list.ClickBarItem("tbQueryBill");
            Assert.Equal("请选择一条分录再进行联查！", list.LastMessage());
            list.SelectRows(1001);
            list.ClickBarItem("tbQueryBill");
            list.ClickBarItem("tbQueryBlend");
            list.ClickBarItem("tbQueryReceiptBill");
            Assert.Equal(new[] { "CN_BILLPAYABLE", "CN_BLENDDATA", "WB_RecBankTradeDetail" }, list.ShownForms.Select(f => f.Parameter.FormId).ToArray());
            Assert.Equal("71", list.ShownForms[0].Parameter.CustomParams["BillPrimaryKeys"]);
            Assert.Equal("2001", list.ShownForms[1].Parameter.CustomParams["SRCENTRYID"]);
            Assert.Equal("1001", list.ShownForms[2].Parameter.CustomParams["SRCBILLID"]);
        }
    }
}
