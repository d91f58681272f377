/*
 * Tests for the link-pay bill form and its list. Each test builds its own context through
 * NewContext, which holds two banks, four settle types and three bank accounts of org 1, and some
 * tests add suppliers or other rows. A test then opens a bill with ctx.OpenBill and drives it with
 * UpdateValue, Model.SetValue, InvokeOperation, PickLookUp or entry toolbar clicks. It asserts
 * field values, look-up contents read through Ids, or view.LastMessage(). Because every test
 * starts from a fresh context, rows inserted in one test never reach another.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Core;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class LinkPayTests
    {
        /// <summary>
        /// Form is the bill's form id. Entry is the key of its entry entity, passed to NewEntry,
        /// DeleteEntry and ClickEntryBarItem.
        /// </summary>
        private const string Form = "SC_LinkPayBill", Entry = "FLINKPAYBILLENTRY";

        /// <summary>Banks 5/6; settle types: 11 bank transfer (default), 12 bank category 20, 13 note, 14 cash;
        /// org 1's accounts: 21 default (type 0, bank 5, inner 31), 22 default of type 2 (bank 5), 23 (bank 6).</summary>
        private static Context NewContext()
        {
            // The rows below go on top of what TestHost.NewContext provides. The tests rely on
            // orgs 1 and 2 and on Seed.CNY and Seed.USD coming from there, because only org 3 is
            // ever inserted here.
            var ctx = TestHost.NewContext();
            ctx.Insert("BD_BANK", new { FID = 5, FNumber = "B05", FName = "工商银行" }, new { FID = 6, FNumber = "B06", FName = "建设银行" });
            // Only settle type 11 has FISDEFAULT "1", so a new line picks it. Settle type 12 is
            // the same kind but has category 20, which LP4 uses to switch a line to the type-2
            // account.
            ctx.Insert("BD_SETTLETYPE",
                new { FID = 11, FNumber = "JSFS04", FName = "电汇", FTYPE = "2", FSETTLECATEGORY = 0, FISDEFAULT = "1", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 12, FNumber = "JSFS20", FName = "付款划拨", FTYPE = "2", FSETTLECATEGORY = 20, FISDEFAULT = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 13, FNumber = "JSFS06", FName = "商业汇票", FTYPE = "3", FSETTLECATEGORY = 0, FISDEFAULT = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 14, FNumber = "JSFS01", FName = "现金", FTYPE = "1", FSETTLECATEGORY = 0, FISDEFAULT = "0", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" });
            // The Account arguments are id, number, bank, account type, default flag and inner
            // account. Both 21 and 22 are defaults, but of different account types, so which one a
            // line gets depends on its settle type. Account 23 belongs to bank 6, is not a default
            // and has no inner account.
            ctx.Insert("CN_BANKACNT",
                Account(21, "6222001", 5, 0, "1", 31), Account(22, "6222002", 5, 2, "1", 0), Account(23, "6222003", 6, 0, "0", 0));
            ctx.Insert("CN_INNERACCOUNT", new { FID = 31, FNumber = "NB01", FName = "内部户一" });
            return ctx;
        }

        /// <summary>
        /// FID and FBANKACNTID get the same id, so either key finds the row. Every account shares
        /// org 1 and the same status values, so they differ only in bank, type, default flag and
        /// inner account.
        /// </summary>
        private static object Account(long id, string number, long bank, int type, string isDefault, long inner) =>
            new { FID = id, FBANKACNTID = id, FNumber = number, FName = "账户" + number, FBANKID = bank, FACCOUNTTYPE = type, FISDEFAULTBANK = isDefault,
                  FInOrOut = 0, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FUSEORGID = 1, FINNERACCOUNTID = inner, FIsSupBank = 0 };

        /// <summary>Suppliers 41 (settle type 12, two banks, the second default) and 42 (no settle type, one bank).</summary>
        private static void Suppliers(Context ctx)
        {
            // Supplier 41 carries settle type 12, so choosing it as payee can change a line's
            // settle type. Supplier 42 has no settle type, so a line keeps its own.
            ctx.Insert("BD_Supplier", new { FSupplierId = 41, FNumber = "S41", FName = "甲供应商", FSETTLETYPEID = 12 }, new { FSupplierId = 42, FNumber = "S42", FName = "乙供应商" });
            // Supplier 41 has two bank rows and only the second is flagged default, so the refill
            // must choose by the flag and not by FSeq. Supplier 42's single row is not flagged,
            // yet LP5 still expects it to be taken.
            ctx.Insert("T_BD_SUPPLIERBANK",
                new { FEntryID = 1, FSupplierId = 41, FSeq = 1, FBankCode = "A-OLD", FBankHolder = "甲", FOpenBankName = "农行", FISDEFAULT = 0 },
                new { FEntryID = 2, FSupplierId = 41, FSeq = 2, FBankCode = "A-001", FBankHolder = "甲公司", FOpenBankName = "中行", FSWIFTCODE = "BKCHCNBJ", FCnAps = "104100", FISDEFAULT = 1 },
                new { FEntryID = 3, FSupplierId = 42, FSeq = 1, FBankCode = "B-001", FBankHolder = "乙公司", FOpenBankName = "招行", FISDEFAULT = 0 });
        }

        /// <summary>
        /// Reads the number of decimal places that the exchange-rate control shows. The cast throws
        /// if the control's appearance is not a decimal field.
        /// </summary>
        private static int RateScale(DynamicFormView view) => ((DecimalFieldAppearance)view.GetControl("FEXCHANGERATE").ControlAppearance).Scale;

        /// <summary>
        /// Runs the F7 look-up of a field on a row and maps each returned row to its primary key as
        /// a string. The key column comes from Store.PkOf of the field's look-up form, so results
        /// compare against literals such as "21". The cast limits this helper to base-data fields.
        /// </summary>
        private static string[] Ids(DynamicFormView view, string key, int row = 0) =>
            view.F7(key, row).Select(r => Convert.ToString(r[Store.PkOf(((BaseDataField)view.BusinessInfo.GetField(key)).LookUpObject.FormId)])).ToArray();

        [Fact]
        public void CM1_LinkPayBillAndListAreRefusedByTheLicence()
        {
            var ctx = NewContext();
            // Creating and opening the bill (first call) and its list (the true flag) directly
            // must throw KDException. Only the licence word in the message is checked, not the
            // full text.
            Assert.Contains("许可", Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, new DynamicFormOpenParameter(Form)).Open()).Message);
            Assert.Contains("许可", Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, new ListOpenParameter(Form), true).Open()).Message);
        }

        [Fact]
        public void LP1_NewBillSetsTheRateAndItsDecimalsFollowTheRateType()
        {
            var ctx = NewContext();
            // Rate type 2 has 4 digits, while the default rate type shows 6 (asserted below).
            // Setting FEXCHANGETYPE to 2 must re-read the digits and narrow the control's scale
            // from 6 to 4.
            ctx.Insert("BD_RateType", new { FID = 2, FNumber = "HLTX02", FName = "即期汇率", FDIGITS = 4 });
            var view = ctx.OpenBill(Form);
            // A new bill takes org 1 and CNY. The rate is 1 because the currency equals the
            // main-book currency.
            Assert.Equal(1L, view.Model.GetBaseDataID("FFundsOrgID"));
            Assert.Equal(Seed.CNY, view.Model.GetBaseDataID("FCURRENCYID"));
            Assert.Equal(1m, view.Model.GetValue("FEXCHANGERATE"));
            Assert.Equal(6, RateScale(view));

            // Switching to USD must fetch the rate from the host's rate data, which gives 7.1.
            view.UpdateValue("FCURRENCYID", Seed.USD);
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE"));
            view.UpdateValue("FEXCHANGETYPE", 2);
            Assert.Equal(4, RateScale(view));
        }

        [Fact]
        public void CM8_NewBillDropsAFundsOrgWithoutCashierStart()
        {
            var ctx = NewContext();
            // Org 3 is made the current org but is inserted with nothing else. The new bill must
            // leave FFundsOrgID empty rather than default to it.
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "未启用" });
            ctx.CurrentOrganizationInfo = new OrganizationInfo { ID = 3 };
            Assert.Null(ctx.OpenBill(Form).Model.GetValue("FFundsOrgID"));
        }

        [Fact]
        public void LP1_CopiedBillKeepsItsLinesAndTakesTodaysRate()
        {
            var ctx = NewContext();
            // Source bill 900 is saved with status "C" and rate 6.9. The copy must clear the bill
            // number, reset the status to "A", keep USD, re-fetch 7.1 instead of 6.9, and keep
            // both entry amounts in order.
            ctx.Insert(Form, new { FID = 900, FBillNo = "LP001", FDocumentStatus = "C", FFundsOrgID = 1, FCURRENCYID = Seed.USD, FMAINBOOKID = Seed.CNY, FEXCHANGETYPE = Seed.RateType, FEXCHANGERATE = 6.9m, FPAYTOTALAMOUNTFOR = 300m, FDate = "2026-03-01 00:00:00" });
            ctx.Insert(Entry, new { FEntryID = 901, FID = 900, FSeq = 1, FAMOUNTFOR = 100m }, new { FEntryID = 902, FID = 900, FSeq = 2, FAMOUNTFOR = 200m });
            var view = ctx.OpenBill(Form, 900, OperationStatus.ADDNEW, CreateFrom.Copy);
            Assert.Equal((null, "A"), (view.Model.GetValue("FBillNo"), view.Model.GetValue("FDocumentStatus")));
            Assert.Equal(Seed.USD, view.Model.GetBaseDataID("FCURRENCYID"));
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE"));
            Assert.Equal(new[] { 100m, 200m }, new[] { view.Model.GetValue<decimal>("FAMOUNTFOR", 0), view.Model.GetValue<decimal>("FAMOUNTFOR", 1) });
        }

        [Fact]
        public void CM5_RowCountFollowsAddedAndDeletedRowsAndIsRecountedOnSave()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill(Form);
            // A new bill opens with one entry row, so two NewEntry calls give 3 rows, and deleting
            // row 0 leaves 2.
            view.InvokeOperation("NewEntry", Entry);
            view.InvokeOperation("NewEntry", Entry);
            Assert.Equal(3, view.Model.GetValue("FCount"));
            view.InvokeOperation("DeleteEntry", Entry, 0);
            Assert.Equal(2, view.Model.GetValue("FCount"));
            // FCount is forced to 0 before saving. The saved value must still be 2, so Save
            // recounts the rows. Single() needs this bill to be the only row the unfiltered query
            // returns.
            view.Model.SetValue("FCount", 0);
            Assert.True(view.InvokeOperation("Save"));
            var saved = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = Form, SelectItems = SelectorItemInfo.CreateItems("FCount") });
            Assert.Equal(2L, Convert.ToInt64(saved.Single()["FCount"]));
        }

        [Theory]
        [InlineData("1", RecPayPurposeBusinessType.Other)]
        [InlineData("3", RecPayPurposeBusinessType.AR)]
        [InlineData("2", RecPayPurposeBusinessType.AP)]
        [InlineData("5", RecPayPurposeBusinessType.AP)]
        [InlineData("6", RecPayPurposeBusinessType.BankLoanPayables)]
        [InlineData(null, RecPayPurposeBusinessType.AP)] // a new bill's default: purchase
        public void LP2_PurposesFollowTheBusinessTypeAndArePayments(string businessType, RecPayPurposeBusinessType purposeType)
        {
            // Ids 50–53 are payment purposes (FRECPAYTYPE 1) and ids 60–63 are receipt purposes,
            // one of each per business type 0–3. The expected id is 50 plus the enum's numeric
            // value. The one-element array means exactly one payment purpose matches and no
            // receipt purpose appears.
            var ctx = NewContext();
            for (int t = 0; t <= 3; t++)
            {
                ctx.Insert("CN_RECPAYPURPOSE", new { FID = 50 + t, FNumber = "SFKYT0" + t, FBUSINESSTYPE = t, FRECPAYTYPE = 1 }, new { FID = 60 + t, FNumber = "SKYT0" + t, FBUSINESSTYPE = t, FRECPAYTYPE = 2 });
            }
            var view = ctx.OpenBill(Form);
            // With null, the bill keeps the business type a new bill starts with, and the data row
            // labels that default as purchase.
            if (businessType != null) view.UpdateValue("FBUSINESSTYPE", businessType);
            Assert.Equal(new[] { Convert.ToString(50 + (int)purposeType) }, Ids(view, "FPURPOSEID"));
        }

        [Fact]
        public void LP2_WithoutBusinessTypeEveryPaymentPurposeIsListed()
        {
            var ctx = NewContext();
            // An empty business type removes the business-type filter but keeps the payment
            // filter. That lists 50 and 51 in key order and leaves out receipt purpose 60.
            ctx.Insert("CN_RECPAYPURPOSE", new { FID = 50, FBUSINESSTYPE = 0, FRECPAYTYPE = 1 }, new { FID = 51, FBUSINESSTYPE = 1, FRECPAYTYPE = 1 }, new { FID = 60, FBUSINESSTYPE = 0, FRECPAYTYPE = 2 });
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FBUSINESSTYPE", "");
            Assert.Equal(new[] { "50", "51" }, Ids(view, "FPURPOSEID"));
        }

        [Fact]
        public void LP3_FundsOrgLookUpListsPermittedOrgsWithCashierStart()
        {
            var ctx = NewContext();
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "未启用" });
            var view = ctx.OpenBill(Form);
            // With no permission rows, the look-up lists orgs 1 and 2, and org 3 never appears.
            // After rows granting orgs 2 and 3, the list narrows to 2: org 1 drops because it has
            // no row, and org 3 stays out as before. The permission item value is the same one
            // PaySettleTests.Permit writes.
            Assert.Equal(new[] { "1", "2" }, Ids(view, "FFundsOrgID"));
            ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = Form, FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = 2 },
                new { FUSERID = ctx.UserId, FFORMID = Form, FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = 3 });
            Assert.Equal(new[] { "2" }, Ids(view, "FFundsOrgID"));
        }

        [Fact]
        public void LP3_AccountLookUpsFollowTheirBankAndInnerAccountsTheOrgs()
        {
            var ctx = NewContext();
            // All three inner accounts are mapped to and used by org 2. Only 32 is expected once
            // FPAYORGID is 2, so 33, which differs in FORGSETGROUP, and 34, which differs in
            // FCreateOrgId, must both be filtered out.
            ctx.Insert("CN_INNERACCOUNT",
                new { FID = 32, FNumber = "NB02", FORGSETGROUP = 2, FCreateOrgId = 1, FMAPPINGORGID = 2, FUSEORGID = 2 },
                new { FID = 33, FNumber = "NB03", FORGSETGROUP = 1, FCreateOrgId = 1, FMAPPINGORGID = 2, FUSEORGID = 2 },
                new { FID = 34, FNumber = "NB04", FORGSETGROUP = 2, FCreateOrgId = 2, FMAPPINGORGID = 2, FUSEORGID = 2 });
            var view = ctx.OpenBill(Form);
            // With no bank chosen, all three accounts are listed. Bank 5 narrows the list to 21
            // and 22. FPARENTBANKID filters FPARENTACTID the same way, so bank 6 leaves only 23.
            Assert.Equal(new[] { "21", "22", "23" }, Ids(view, "FACCOUNTID"));
            view.UpdateValue("FBANKID", 5);
            Assert.Equal(new[] { "21", "22" }, Ids(view, "FACCOUNTID"));
            view.UpdateValue("FPARENTBANKID", 6);
            Assert.Equal(new[] { "23" }, Ids(view, "FPARENTACTID"));
            view.UpdateValue("FPAYORGID", 2);
            Assert.Equal(new[] { "32" }, Ids(view, "FINNERACCOUNTID"));
        }

        [Fact]
        public void LP4_NewLineTakesTheDefaultSettleTypeAndBankAccount()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill(Form);
            view.InvokeOperation("NewEntry", Entry);
            // Row 1 is the added row. It takes default settle type 11, then account 21 as the
            // default of type 0, then account 21's inner account 31.
            Assert.Equal(11L, view.Model.GetBaseDataID("FSETTLETYPEID", 1));
            Assert.Equal(21L, view.Model.GetBaseDataID("FACCOUNTID", 1));
            Assert.Equal(31L, view.Model.GetBaseDataID("FINNERACCOUNTID", 1));

            // a settle type of category 20 wants a payment account (type 2): the line's account is re-picked
            view.UpdateValue("FSETTLETYPEID", 12, 1);
            Assert.Equal(22L, view.Model.GetBaseDataID("FACCOUNTID", 1));
        }

        [Fact]
        public void LP4_NewLineOfACashSettleTypeGetsNoBankAccount()
        {
            var ctx = NewContext();
            // Cash settle type 14 is made the only default. The new line takes it and gets no bank
            // account, which GetBaseDataID reports as 0.
            DBServiceHelper.Execute(ctx, "UPDATE BD_SETTLETYPE SET FISDEFAULT = CASE FID WHEN 14 THEN '1' ELSE '0' END");
            var view = ctx.OpenBill(Form);
            view.InvokeOperation("NewEntry", Entry);
            Assert.Equal(14L, view.Model.GetBaseDataID("FSETTLETYPEID", 1));
            Assert.Equal(0L, view.Model.GetBaseDataID("FACCOUNTID", 1));
        }

        [Fact]
        public void LP5_PayeeChangeRefillsEveryLineFromItsOwnPayee()
        {
            var ctx = NewContext();
            Suppliers(ctx);
            var view = ctx.OpenBill(Form);
            view.InvokeOperation("NewEntry", Entry);
            view.InvokeOperation("NewEntry", Entry);
            // Row 2 gets note settle type 13 before any payee is set. Row 0 gets its payee last,
            // so anything that change refills across lines must still read each line's own payee;
            // rows 1 and 2 are checked for that below.
            view.UpdateValue("FSETTLETYPEID", 13, 2);
            for (int row = 0; row < 3; row++) view.UpdateValue("FRECTUNITTYPE", "BD_Supplier", row);
            view.UpdateValue("FRECTUNIT", 42, 1);
            view.UpdateValue("FRECTUNIT", 41, 2);
            view.UpdateValue("FRECTUNIT", 41, 0);

            // line 1: the supplier's settle type and its default bank
            Assert.Equal(12L, view.Model.GetBaseDataID("FSETTLETYPEID", 0));
            Assert.Equal("A-001", view.Model.GetValue("FOPPOSITEBANKACCOUNT", 0));
            Assert.Equal("甲公司", view.Model.GetValue("FOPPOSITECCOUNTNAME", 0));
            Assert.Equal("中行", view.Model.GetValue("FOPPOSITEBANKNAME", 0));
            Assert.Equal("BKCHCNBJ", view.Model.GetValue("FSWIFTCODE", 0));
            Assert.Equal("104100", view.Model.GetValue("FCNAPS", 0));
            // line 2: its own payee, without settle type: keeps its settle type, takes the payee's only bank
            Assert.Equal(11L, view.Model.GetBaseDataID("FSETTLETYPEID", 1));
            Assert.Equal("B-001", view.Model.GetValue("FOPPOSITEBANKACCOUNT", 1));
            // line 3: a note settle type is kept
            Assert.Equal(13L, view.Model.GetBaseDataID("FSETTLETYPEID", 2));
            Assert.Equal("A-001", view.Model.GetValue("FOPPOSITEBANKACCOUNT", 2));

            // a customer payee: looked up and refilled from the customer's bank
            ctx.Insert("BD_Customer", new { FCUSTID = 43, FNumber = "C43", FName = "丙客户" });
            ctx.Insert("T_BD_CUSTBANK", new { FEntryID = 4, FCUSTID = 43, FSeq = 1, FBANKCODE = "C-001", FACCOUNTNAME = "丙公司", FOPENBANKNAME = "交行" });
            view.UpdateValue("FRECTUNITTYPE", "BD_Customer", 1);
            // SetItemValueByNumber resolves "C43" through the customer look-up that the line's
            // payee type now selects. It returns true only if the number was found and set.
            Assert.True(view.SetItemValueByNumber("FRECTUNIT", "C43", 1));
            Assert.Equal(("C-001", "丙公司", "交行"), (view.Model.GetValue("FOPPOSITEBANKACCOUNT", 1), view.Model.GetValue("FOPPOSITECCOUNTNAME", 1), view.Model.GetValue("FOPPOSITEBANKNAME", 1)));
            view.UpdateValue("FRECTUNITTYPE", "BD_Supplier", 1); // the customer is no supplier
            Assert.Null(view.Model.GetValue("FRECTUNIT", 1));
        }

        [Fact]
        public void LP6_AccountAndBankCascades()
        {
            var ctx = NewContext();
            // Org 3 here serves only as a second settle org, so the payee chosen under org 2 can
            // be cleared.
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "三公司" });
            Suppliers(ctx);
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FBANKID", 5);
            // Picking account 21 from the bank-5 list brings account 21's inner account 31 and
            // leaves bank 5 in place.
            Assert.True(view.PickLookUp("FACCOUNTID", 21));
            Assert.Equal(31L, view.Model.GetBaseDataID("FINNERACCOUNTID"));
            Assert.Equal(5L, view.Model.GetBaseDataID("FBANKID"));
            // Account 21 belongs to bank 5, so switching the head bank to 6 must clear it.
            view.UpdateValue("FBANKID", 6);
            Assert.Null(view.Model.GetValue("FACCOUNTID"));
            Assert.True(view.SetItemValueByNumber("FACCOUNTID", "6222001")); // an account of another bank brings its bank and stays
            Assert.Equal(new[] { 5L, 21L }, new[] { view.Model.GetBaseDataID("FBANKID"), view.Model.GetBaseDataID("FACCOUNTID") });

            // The parent bank and parent account pair mirrors the pair above, using bank 6 and
            // account 23.
            view.UpdateValue("FPARENTBANKID", 6);
            Assert.True(view.PickLookUp("FPARENTACTID", 23));
            Assert.Equal(6L, view.Model.GetBaseDataID("FPARENTBANKID"));
            view.UpdateValue("FPARENTBANKID", 5);
            Assert.Null(view.Model.GetValue("FPARENTACTID"));
            Assert.True(view.SetItemValueByNumber("FPARENTACTID", "6222003"));
            Assert.Equal(new[] { 6L, 23L }, new[] { view.Model.GetBaseDataID("FPARENTBANKID"), view.Model.GetBaseDataID("FPARENTACTID") });

            // Payee 41 is chosen under settle org 2. Changing the settle org to 3 must clear it.
            view.UpdateValue("FSETTLEORGID", 2);
            view.UpdateValue("FCONTACTUNIT", 41);
            view.UpdateValue("FSETTLEORGID", 3);
            Assert.Null(view.Model.GetValue("FCONTACTUNIT"));

            // line 2 looks up and picks from its own bank, not line 1's
            view.InvokeOperation("NewEntry", Entry);
            view.UpdateValue("FBANKID", 5, 1);
            Assert.Equal(new[] { "21", "22" }, Ids(view, "FACCOUNTID", 1));
            Assert.True(view.PickLookUp("FACCOUNTID", 22, 1));
            Assert.Equal(new[] { 5L, 22L }, new[] { view.Model.GetBaseDataID("FBANKID", 1), view.Model.GetBaseDataID("FACCOUNTID", 1) });
            // an account filled on line 1 while line 2 is current brings line 1 its own bank
            view.Model.SetValue("FACCOUNTID", 23, 0);
            // Bank 6 comes from account 23's FBANKID and lands on row 0 even though row 1 is
            // current.
            Assert.Equal(new[] { 6L, 23L }, new[] { view.Model.GetBaseDataID("FBANKID", 0), view.Model.GetBaseDataID("FACCOUNTID", 0) });
        }

        [Fact]
        public void LP7_AccountBalanceOfTheLinesAccount()
        {
            var ctx = NewContext();
            // HKD is currency 3 with symbol "HK$", and org 1 holds 500 of it on account 21. The
            // balance message is compared exactly, including the comma and the two trailing
            // spaces.
            ctx.Insert("BD_Currency", new { FCURRENCYID = 3, FNumber = "PRE003", FName = "港币", FCode = "HKD", FSysmbol = "HK$" });
            ctx.Insert("CN_BankAcntBalance", new { FORGID = 1, FBANKACNTID = 21, FCURRENCYID = 3, FAMOUNT = 500m });
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FCURRENCYID", 3);
            view.ClickEntryBarItem(Entry, "tbQueryAcntBalance");
            // The first click comes before any account is set on the line. Only the message's
            // prefix is checked.
            Assert.StartsWith("请定位到具体的银行账号分录行", view.LastMessage());

            view.UpdateValue("FBANKID", 5);
            view.UpdateValue("FACCOUNTID", 21);
            view.ClickEntryBarItem(Entry, "tbQueryAcntBalance");
            Assert.Equal("账户余额： HK$, 500  ", view.LastMessage());
        }

        [Fact]
        public void LP7_BankLinkedAccountAsksTheBankAndNoCurrencyIsRefused()
        {
            var ctx = NewContext();
            // Setting FIsSupBank to 1 on account 21 makes the balance come from WB_BankBalance.
            // That row is matched by the account number "6222001" and the currency code "HKD", and
            // the message prints 1234.5 without padding.
            DBServiceHelper.Execute(ctx, "UPDATE CN_BANKACNT SET FIsSupBank = 1 WHERE FID = 21");
            ctx.Insert("BD_Currency", new { FCURRENCYID = 3, FNumber = "PRE003", FName = "港币", FCode = "HKD", FSysmbol = "HK$" });
            ctx.Insert("WB_BankBalance", new { FACCNO = "6222001", FCURRENCYCODE = "HKD", FBALANCE = 1234.5m });
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FCURRENCYID", 3);
            view.UpdateValue("FBANKID", 5);
            view.UpdateValue("FACCOUNTID", 21);
            view.ClickEntryBarItem(Entry, "tbQueryAcntBalance");
            Assert.Equal("账户余额： HK$, 1234.5  ", view.LastMessage());

            // With the currency cleared but the account still set, the click must end in the
            // choose-currency message.
            view.Model.SetValue("FCURRENCYID", null);
            view.ClickEntryBarItem(Entry, "tbQueryAcntBalance");
            Assert.Equal("请选择币别", view.LastMessage());
        }
    }
}
