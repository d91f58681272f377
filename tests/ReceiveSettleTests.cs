/*
 * Drives the receive-settle bill form and its list through the host and checks what the form does
 * on its own. Each test builds its own context with the shared seed, adds settle types, accounts,
 * a customer and a supplier, and in some tests stores bill 1001. It then opens the bill or list
 * and drives it with field updates, operations, bar items and look-ups. Assertions read back field
 * values, control state, shown forms and the last message. Steps within a test depend on order:
 * the payer, settle type and date must be set before the values they drive are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class ReceiveSettleTests
    {
        /// <summary>
        /// The form id is also the header table name, and the two entry keys are also their line
        /// table names, so the rows StoredBill inserts become the bill's header and its two
        /// entries.
        /// </summary>
        private const string Form = "SC_RECEIVESETTLEBILL", Detail = "FRECEIVESETTLEBILLENTRY", Purpose = "FRECESETTLEENTRY";

        /// <summary>Settle types (4 is the default), accounts of org 1, customer 31 and supplier 41 (both in USD).</summary>
        private static Context NewContext()
        {
            // Starting from TestHost.NewContext puts the shared orgs, currencies, rate type and
            // the 7.1 USD rate in place before the rows below are added.
            var ctx = TestHost.NewContext();
            // Settle type 4 is the only row with FISDEFAULT = 1, which is why new lines get 4.
            // Type 1 leads to the cash account in RS1, and types 9 and 10 choose which notes the
            // RS9 look-up lists.
            ctx.Insert("BD_SETTLETYPE",
                new { FID = 4, FName = "电汇", FTYPE = 2, FSETTLECATEGORY = 20, FISDEFAULT = 1, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 1, FName = "现金", FTYPE = 1, FSETTLECATEGORY = 19 }, new { FID = 3, FName = "转账支票", FTYPE = 2, FSETTLECATEGORY = 20 },
                new { FID = 9, FName = "银行承兑汇票", FTYPE = 3, FSETTLECATEGORY = 0 }, new { FID = 10, FName = "商业承兑汇票", FTYPE = 3, FSETTLECATEGORY = 0 });
            // Accounts 11 and 12 differ only in FACCOUNTTYPE. RS9 expects 11 under the default
            // settle type and 12 once the settle type becomes 1.
            ctx.Insert("CN_BANKACNT",
                new { FID = 11, FBANKACNTID = 11, FUSEORGID = 1, FACCOUNTTYPE = 2, FISDEFAULTBANK = 1, FInOrOut = 0, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" },
                new { FID = 12, FBANKACNTID = 12, FUSEORGID = 1, FACCOUNTTYPE = 1, FISDEFAULTBANK = 1, FInOrOut = 0, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" });
            // Cash account 21 is what a line picks up after its settle type is switched to 1 in
            // RS1.
            ctx.Insert("CN_CASHACCOUNT", new { FID = 21, FUSEORGID = 1, FDEFCREATORID = 100001 });
            // The customer's trading currency is USD, so the bill currency stays USD after payer
            // 31 is chosen, even on a bank-link bill.
            ctx.Insert("BD_Customer", new { FCUSTID = 31, FName = "客户甲", FTRADINGCURRID = Seed.USD });
            // This is customer 31's default bank row, and RS1 expects its code and bank name on a
            // new line. RS10 adds a second, non-default row for the same customer.
            ctx.Insert("T_BD_CUSTBANK", new { FEntryID = 1, FCUSTID = 31, FBANKCODE = "6222001", FACCOUNTNAME = "客户甲", FOPENBANKNAME = "工商银行", FISDEFAULT = 1 });
            ctx.Insert("BD_Supplier", new { FSupplierId = 41, FName = "供应商乙", FSETTLETYPEID = 3 });
            ctx.Insert("T_BD_SUPPLIERBANK", new { FEntryID = 1, FSupplierId = 41, FBANKCODE = "6228002", FBANKHOLDER = "供应商乙", FOPENBANKNAME = "建设银行", FISDEFAULT = 1 });
            ctx.Insert("T_BD_SUPPLIERFINANCE", new { FEntryID = 1, FSupplierId = 41, FPayCurrencyId = Seed.USD });
            // Purpose 20604 is the value RS3 expects on a new purpose line.
            ctx.Insert("CN_RECPAYPURPOSE", new { FID = 20604, FName = "销售收款" });
            return ctx;
        }

        /// <summary>Bill 1001 in USD at a stale rate: lines 2001 and 2002, purpose lines 3001 (pushed) and 3002.</summary>
        private static void StoredBill(Context ctx, bool blend = false, long note = 0)
        {
            if (note > 0) ctx.Insert("CN_BILLRECEIVABLE", new { FID = note });
            // The stored rate of 6.5 differs from the seed's 7.1, which lets RS5 tell a recomputed
            // rate from a copied one.
            ctx.Insert(Form, new { FID = 1001, FDate = "2026-01-05", FFundsOrgID = 1, FCURRENCYID = Seed.USD, FMAINBOOKID = Seed.CNY, FEXCHANGETYPE = Seed.RateType, FEXCHANGERATE = 6.5m, FPAYUNITTYPE = "BD_Customer", FPAYUNIT = 31 });
            ctx.Insert(Detail,
                new { FEntryID = 2001, FID = 1001, FSeq = 1, FSETTLETYPEID = 4, FBILLID = note, FBLEND = blend ? 1 : 0 },
                new { FEntryID = 2002, FID = 1001, FSeq = 2, FSETTLETYPEID = 4, FBILLID = 0L, FBLEND = 0 });
            ctx.Insert(Purpose,
                new { FEntryID = 3001, FID = 1001, FSeq = 1, FRELATEAMOUNTFOR = 50m, FSETTLEAMOUNTFOR = 50m },
                new { FEntryID = 3002, FID = 1001, FSeq = 2, FRELATEAMOUNTFOR = 0m, FSETTLEAMOUNTFOR = 20m });
        }

        /// <summary>
        /// Inserts a view permission for user 100001 on the given form and org, with org 1 as the
        /// default. RS9 grants two orgs on the bill, and RS12 grants the forms its queries open.
        /// </summary>
        private static void Grant(Context ctx, string formId, long org = 1) =>
            ctx.Insert("BOS_Permission", new { FUSERID = 100001, FFORMID = formId, FPERMITEM = AccessServiceHelper.ViewPermissionItem, FORGID = org });

        /// <summary>
        /// Reads the base data id of a field at a row. The default row 0 also serves header fields
        /// such as FCURRENCYID.
        /// </summary>
        private static long Id(DynamicFormView view, string key, int row = 0) => view.Model.GetBaseDataID(key, row);

        /// <summary>
        /// Converts each row's column with Convert.ToInt64 so assertions compare against long
        /// arrays in the order the rows come back.
        /// </summary>
        private static long[] Ids(IEnumerable<DynamicObject> rows, string key) => rows.Select(r => Convert.ToInt64(r[key])).ToArray();

        /// <summary>
        /// A bare Context without the seed is used, and PreOpenForm is called directly, because
        /// OpenBill starts after it. The licence check throws with a licence message while Cancel
        /// stays false, so the refusal comes as an exception before any cashier check.
        /// </summary>
        [Fact]
        public void CM7_TheLicenceRefusalComesBeforeTheCashierGateOnThisBill()
        {
            var ctx = new Context();
            var e = new PreOpenFormEventArgs(ctx, new DynamicFormOpenParameter(Form));
            var ex = Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, e.OpenParameter).PreOpenForm(e));
            Assert.Contains("许可", ex.Message);
            Assert.False(e.Cancel);
        }

        /// <summary>
        /// On open, row 0 already has default settle type 4 and account 11. After payer 31, a new
        /// row 1 gets the same account and the customer's default bank code and bank name.
        /// </summary>
        [Fact]
        public void RS1_LinesTakeTheDefaultSettleTypeTheAccountsAndThePayerBank()
        {
            var view = NewContext().OpenBill(Form);
            Assert.Equal(4L, Id(view, "FSETTLETYPEID", 0));
            Assert.Equal(11L, Id(view, "FACCOUNTID", 0));
            view.UpdateValue("FPAYUNIT", 31);
            view.InvokeOperation("NewEntry", Detail);
            Assert.Equal(11L, Id(view, "FACCOUNTID", 1));
            Assert.Equal("6222001", view.Model.GetValue("FOPPOSITEBANKACCOUNT", 1));
            Assert.Equal("工商银行", view.Model.GetValue("FOPPOSITEBANKNAME", 1));
            view.UpdateValue("FSETTLETYPEID", 1, 1);
            Assert.Equal(21L, Id(view, "FCASHACCOUNTID", 1));
        }

        [Fact]
        public void RS2_PayerChangeGivesTheLinesItsSettleTypeBankAndCurrency()
        {
            var view = NewContext().OpenBill(Form);
            view.InvokeOperation("NewEntry", Detail);
            view.UpdateValue("FSETTLETYPEID", 9, 1);
            view.UpdateValue("FPAYUNITTYPE", "BD_Supplier");
            view.UpdateValue("FPAYUNIT", 41);
            Assert.Equal(3L, Id(view, "FSETTLETYPEID", 0));
            Assert.Equal(9L, Id(view, "FSETTLETYPEID", 1));
            Assert.Equal("6228002", view.Model.GetValue("FOPPOSITEBANKACCOUNT", 0));
            Assert.Equal("供应商乙", view.Model.GetValue("FOPPOSITECCOUNTNAME", 0));
            Assert.Equal(Seed.USD, Id(view, "FCURRENCYID"));
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE"));
        }

        /// <summary>
        /// Setting the bank-link number first makes the payer change leave the lines alone: the
        /// opposite bank stays null. The header currency still follows the customer to USD.
        /// </summary>
        [Fact]
        public void RS2_ABillFromTheBankLinkKeepsItsLinesWhenThePayerChanges()
        {
            var view = NewContext().OpenBill(Form);
            view.UpdateValue("FWBSETTLENO", "WB0001");
            view.UpdateValue("FPAYUNIT", 31);
            Assert.Null(view.Model.GetValue("FOPPOSITEBANKACCOUNT", 0));
            Assert.Equal(Seed.USD, Id(view, "FCURRENCYID"));
        }

        /// <summary>
        /// The new purpose line is row 1, since row 0 exists from opening. It takes the payer's
        /// type and id, purpose 20604 and the bill currency USD.
        /// </summary>
        [Fact]
        public void RS3_NewPurposeLineTakesThePayerAndTheBillCurrency()
        {
            var view = NewContext().OpenBill(Form);
            view.UpdateValue("FPAYUNIT", 31);
            view.InvokeOperation("NewEntry", Purpose);
            Assert.Equal("BD_Customer", view.Model.GetValue("FCONTACTUNITTYPE", 1));
            Assert.Equal(31L, Id(view, "FCONTACTUNIT", 1));
            Assert.Equal(20604L, Id(view, "FSETTLETYPEID_S", 1));
            Assert.Equal(Seed.USD, Id(view, "FSETTLECUR", 1));
        }

        /// <summary>
        /// The added 7.0 row covers a narrower range than the seed's 7.1 row. Choosing org 2 clears
        /// the contact unit to 0 and brings org 2's CNY main book. The rate starts at 7.1, is shown
        /// with scale 6 to match the rate type's FDIGITS, and is disabled.
        /// </summary>
        [Fact]
        public void RS4_SettleOrgCurrencyAndDateDriveThePurposeRate()
        {
            var ctx = NewContext();
            ctx.Insert("BD_Rate", new { FCYFORID = Seed.USD, FCYTOID = Seed.CNY, FRATETYPEID = Seed.RateType, FBEGDATE = "2025-01-01", FENDDATE = "2025-12-31", FEXCHANGERATE = 7.0m });
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FCONTACTUNIT", 31);
            view.UpdateValue("FSETTLECUR", Seed.USD);
            view.UpdateValue("FSETTLEORGID", 2);
            Assert.Equal(0L, Id(view, "FCONTACTUNIT"));
            Assert.Equal(Seed.CNY, Id(view, "FSETTLEMAINBOOKID"));
            Assert.Equal(7.1m, view.Model.GetValue("FSETTLERATE"));
            Assert.Equal(6, ((DecimalFieldAppearance)view.GetControl("FSETTLERATE").ControlAppearance).Scale);
            Assert.False(view.GetControl("FSETTLERATE").Enabled);
            // A date inside the narrower row gives 7.0. Making the settle currency equal to the
            // CNY main book currency then gives 1.
            view.UpdateValue("FDate", new DateTime(2025, 6, 1));
            Assert.Equal(7.0m, view.Model.GetValue("FSETTLERATE"));
            view.UpdateValue("FSETTLECUR", Seed.CNY);
            Assert.Equal(1m, view.Model.GetValue("FSETTLERATE"));
        }

        /// <summary>
        /// Copying stored bill 1001 replaces its stored 6.5 with the current 7.1 and shows six
        /// decimals.
        /// </summary>
        [Fact]
        public void RS5_CopyRecomputesTheRateAndShowsItsDecimals()
        {
            var ctx = NewContext();
            StoredBill(ctx);
            var view = ctx.OpenBill(Form, 1001, OperationStatus.EDIT, CreateFrom.Copy);
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE"));
            Assert.Equal(6, ((DecimalFieldAppearance)view.GetControl("FEXCHANGERATE").ControlAppearance).Scale);
        }

        /// <summary>
        /// Deleting row 0 (3001, related amount 50) fails with a message, while row 1 (3002) is
        /// deleted. Row 0 then still holds 3001.
        /// </summary>
        [Fact]
        public void RS6_APushedPurposeLineCannotBeDeleted()
        {
            var ctx = NewContext();
            StoredBill(ctx);
            var view = ctx.OpenBill(Form, 1001, OperationStatus.EDIT);
            Assert.False(view.InvokeOperation("DeleteEntry", Purpose, 0));
            Assert.Equal("该分录已下推过，不允许删除!", view.LastMessage());
            Assert.True(view.InvokeOperation("DeleteEntry", Purpose, 1));
            Assert.Equal(3001L, Convert.ToInt64(view.Model.GetEntryPKValue(Purpose, 0)));
            // a saved copy is a new bill whose lines were never pushed
            var copy = ctx.OpenBill(Form, 1001, OperationStatus.EDIT, CreateFrom.Copy);
            // The copy is saved before deleting, so its row 0 belongs to a new bill and the delete
            // succeeds.
            Assert.True(copy.InvokeOperation("Save"));
            Assert.True(copy.InvokeOperation("DeleteEntry", Purpose, 0));
        }

        /// <summary>
        /// With a plan of 100, a receivable of 150 is refused with a message and the field stays 0.
        /// 100 is accepted, and once the plan is 0 there is no limit, so 500 passes.
        /// </summary>
        [Fact]
        public void RS7_ReceivableAboveThePlannedAmountIsRefused()
        {
            var view = NewContext().OpenBill(Form);
            view.UpdateValue("FPLANRECAMOUNTFOR", 100m);
            Assert.False(view.UpdateValue("FRECAMOUNTFOR_H", 150m));
            Assert.Equal("本次应收金额不允许大于计划收款金额！", view.LastMessage());
            Assert.Equal(0m, view.Model.GetValue("FRECAMOUNTFOR_H"));
            Assert.True(view.UpdateValue("FRECAMOUNTFOR_H", 100m));
            view.UpdateValue("FPLANRECAMOUNTFOR", 0m);
            Assert.True(view.UpdateValue("FRECAMOUNTFOR_H", 500m));
        }

        /// <summary>
        /// Each of the three push bar items, clicked on a new bill, disables the same seven
        /// purpose-line and header fields.
        /// </summary>
        [Theory]
        [InlineData("tbSplitPush")]
        [InlineData("tbPushRecBill")]
        [InlineData("tbPushRefund")]
        public void RS8_APushLocksThePurposeFields(string barItem)
        {
            var view = NewContext().OpenBill(Form);
            view.ClickBarItem(barItem);
            Assert.All("FSETTLEORGID FCONTACTUNITTYPE FCONTACTUNIT FSETTLETYPEID_S FSETTLEAMOUNTFOR FCOMMENT_S FRECAMOUNTFOR_H".Split(' '),
                key => Assert.False(view.GetControl(key).Enabled));
        }

        /// <summary>
        /// Org 3 has a grant but no cashier start parameter, and org 2 has a parameter but no
        /// grant. So only org 1 is listed, and entering org 2's number 200 is refused. The account
        /// look-up lists 11, then 12 once the settle type is 1.
        /// </summary>
        [Fact]
        public void RS9_FundsOrgAndAccountLookUps()
        {
            var ctx = NewContext();
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "未启用出纳" });
            Grant(ctx, Form, 1);
            Grant(ctx, Form, 3);
            var view = ctx.OpenBill(Form);
            Assert.Equal(new long[] { 1 }, Ids(view.F7("FFundsOrgID"), "FOrgID"));
            Assert.False(view.SetItemValueByNumber("FFundsOrgID", "200"));
            Assert.Equal(new long[] { 11 }, Ids(view.F7("FACCOUNTID"), "FID"));
            view.UpdateValue("FSETTLETYPEID", 1);
            Assert.Equal(new long[] { 12 }, Ids(view.F7("FACCOUNTID"), "FID"));
        }

        /// <summary>
        /// Under type 9, only settled note 601 is listed, because its settle record leads to refund
        /// 500 and 602 has none. Under type 10, only open note 603 with 500 left is listed. A
        /// supplier payer matches none of these customer notes.
        /// </summary>
        [Fact]
        public void RS9_NoteLookUpFollowsTheSettleType()
        {
            var ctx = NewContext();
            // 601 and 602 settled (602 not refunded), 603 open with an amount left
            foreach (var (id, status, left) in new[] { (601, 3, 0), (602, 3, 0), (603, 1, 500) })
                ctx.Insert("CN_BILLRECEIVABLE", new { FID = id, FBILLID = id, FSETTLESTATUS = status, FISTRUST = 0, FISPLEDGE = 0, FPARLEFTAMOUNTFOR = left, FCURRENCYID = Seed.USD, FPAYORGID = 1, FSETTLEORGID = 1, FCONTACTUNITTYPE = "BD_Customer", FCONTACTUNIT = 31 });
            // This settle record ties note 601 to related bill 500, the same refund whose entry
            // below points back to 601.
            ctx.Insert("CN_BILLRECSETTLE", new { FID = 1, FBILLRECID = 601, FRELATEDBILLID = 500, FSETTLESTATUS = 3, FCURRENCYID = Seed.USD, FPAYORGID = 1, FBEENDORSEDUNIT = 31, FBEENDORSEDUNITTYPE = "BD_Customer" });
            ctx.Insert("AR_REFUNDBILL", new { FID = 500 });
            ctx.Insert("FBILLREFUNDPAYENTRY", new { FEntryID = 1, FID = 500, FSeq = 1, FBillRecId = 601 });
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FPAYUNIT", 31);
            view.UpdateValue("FSETTLETYPEID", 9);
            Assert.Equal(new long[] { 601 }, Ids(view.F7("FBILLID"), "FID"));
            view.UpdateValue("FSETTLETYPEID", 10);
            Assert.Equal(new long[] { 603 }, Ids(view.F7("FBILLID"), "FID"));
            view.UpdateValue("FPAYUNITTYPE", "BD_Supplier");
            view.UpdateValue("FSETTLETYPEID", 9);
            Assert.Empty(view.F7("FBILLID"));
        }

        [Fact]
        public void RS10_PayerBankPickerFillsTheCurrentLine()
        {
            var ctx = NewContext();
            ctx.Insert("T_BD_CUSTBANK", new { FEntryID = 2, FCUSTID = 31, FBANKCODE = "6228003", FACCOUNTNAME = "客户甲财务部", FOPENBANKNAME = "农业银行" });
            var view = ctx.OpenBill(Form);
            view.F7("FOPPOSITEBANKACCOUNT");
            Assert.Empty(view.ShownForms);
            view.UpdateValue("FPAYUNIT", 31);
            view.InvokeOperation("NewEntry", Detail); // line 2 is current: the look-up of line 1 fills line 1
            view.F7("FOPPOSITEBANKACCOUNT", 0);
            var shown = view.ShownForms.Single();
            Assert.Equal("CN_OPPBANKINFO", shown.Parameter.FormId);
            shown.View.Model.SetEntryCurrentRowIndex("FEntity", 1);
            shown.View.ClickButton("FBTNOK");
            Assert.Equal("6228003", view.Model.GetValue("FOPPOSITEBANKACCOUNT", 0));
            Assert.Equal("客户甲财务部", view.Model.GetValue("FOPPOSITECCOUNTNAME", 0));
            Assert.Equal("农业银行", view.Model.GetValue("FOPPOSITEBANKNAME", 0));
            Assert.NotEqual("6228003", view.Model.GetValue("FOPPOSITEBANKACCOUNT", 1));
        }

        /// <summary>
        /// The bill's NoBillToBuildBill and the list's ImmediateReceive both report the same target
        /// list, with the receipt bill first.
        /// </summary>
        [Fact]
        public void RS11_ReceiptBillComesFirstAmongTheTargetBills()
        {
            var ctx = NewContext();
            var bill = ctx.OpenBill(Form);
            bill.InvokeOperation("NoBillToBuildBill");
            Assert.Equal("AR_RECEIVEBILL, AR_OTHERRECABLE", bill.LastMessage());
            var list = ctx.OpenList(Form);
            list.InvokeOperation("ImmediateReceive");
            Assert.Equal("AR_RECEIVEBILL, AR_OTHERRECABLE", list.LastMessage());
        }

        [Fact]
        public void RS12_BillLinkedQueriesOpenTheRecordsTheNotesAndTheReceipt()
        {
            var ctx = NewContext();
            StoredBill(ctx, blend: true, note: 601);
            var view = ctx.OpenBill(Form, 1001, OperationStatus.EDIT);
            view.ClickBarItem("tbQueryBlend");
            Assert.Equal("没有查看勾兑记录的权限！", view.LastMessage());
            Grant(ctx, "CN_BLENDDATA");
            Grant(ctx, "CN_BILLRECEIVABLE");
            view.ClickBarItem("tbQueryBlend");
            view.ClickBarItem("tbQueryBill");
            view.ClickBarItem("tbQueryReceiptBill");
            var forms = view.ShownForms.Select(f => f.Parameter).ToList();
            Assert.Equal(new[] { "CN_BLENDDATA", "CN_BILLRECEIVABLE", "WB_RecBankTradeDetail" }, forms.Select(f => f.FormId));
            Assert.Equal("2001", forms[0].CustomParams["SRCENTRYID"]);
            Assert.Equal("601", forms[1].CustomParams["BillPrimaryKeys"]);
            Assert.Equal("1001", forms[2].CustomParams["SRCBILLID"]);
            Assert.All(view.ShownForms, f => Assert.NotNull(f.View));
        }

        /// <summary>
        /// With no row selected the list asks for one. Bill 1001 is stored without blend or note,
        /// so those two queries report nothing to show, while the receipt query still opens with
        /// SRCBILLID.
        /// </summary>
        [Fact]
        public void RS12_ListLinkedQueriesNeedExactlyOneRow()
        {
            var ctx = NewContext();
            StoredBill(ctx);
            var list = ctx.OpenList(Form);
            list.ClickBarItem("tbQueryBlend");
            Assert.Equal("请选择一条分录再进行联查！", list.LastMessage());
            list.SelectRows(1001);
            list.ClickBarItem("tbQueryBlend");
            Assert.Equal("当前选中单据没有勾对！", list.LastMessage());
            list.ClickBarItem("tbQueryBill");
            Assert.Equal("当前单据没有使用的票据！", list.LastMessage());
            list.ClickBarItem("tbQueryReceiptBill");
            Assert.Equal("1001", list.ShownForms.Single().Parameter.CustomParams["SRCBILLID"]);
        }

        /// <summary>
        /// The key list "2002, x" holds one entry id and one non-numeric part. Only entry 2002 is
        /// listed, and the non-numeric part adds nothing.
        /// </summary>
        [Fact]
        public void RS13_ListOpenedWithEntryKeysShowsThoseEntries()
        {
            var ctx = NewContext();
            StoredBill(ctx);
            var list = ctx.OpenList(Form, ("BillPrimaryKeys", "2002, x"));
            Assert.Equal(new long[] { 2002 }, Ids(list.ListRows(), "FRECEIVESETTLEBILLENTRY_FEntryID"));
        }
    }
}
