/*
 * Tests the funds-up bill form and its list on the test host. Each test seeds a fresh context
 * through NewContext with orgs, inner accounts, bank accounts, settle types, notes and scan
 * points. It then opens the bill or list, drives field updates, operations and bar clicks, and
 * asserts on model values, look-up rows, messages or rows written to store tables. The small
 * helpers turn base-data fields, look-up rows and queued scan requests into plain numbers and
 * strings so the assertions can compare arrays. Expected values in most tests follow the IDs
 * seeded in NewContext, so changing the seed changes those expectations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.FIN.Core;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class FundsUpTests
    {
        /// <summary>
        /// Form is both the bill's form ID and the table InsertBill writes to; Entry is both the
        /// entry key passed to NewEntry, CopyEntryRow and DeleteEntry and the table the copy test
        /// seeds rows into.
        /// </summary>
        private const string Form = "SC_FundsUp", Entry = "FFUNDSUPENTRY";

        /// <summary>Org 3 without cashier; inner accounts (10 forbidden), banks, accounts, settle types, notes, scan points.</summary>
        private static Context NewContext()
        {
            var ctx = TestHost.NewContext();
            // Org 3, number "300", is the org both org look-ups must leave out, so
            // SetItemValueByNumber with "300" fails in the look-up tests.
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "未启用", FOrgFunctions = "101" });
            ctx.Insert("SEC_User", new { FUserID = ctx.UserId, FNumber = "admin", FName = "管理员" });
            // Accounts 10 and 11 are both marked default for org 2, but 10 has forbid status "B",
            // so a unit of 2 resolves to 11; 12 is org 1's default, which the first row of a new
            // bill takes.
            ctx.Insert("CN_INNERACCOUNT",
                new { FID = 10, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "B", FISDEFAULTINNERACCT = "1", FORGSETGROUP = "2", FCREATEORGID = 1, FUseOrgId = 2, FMAPPINGORGID = 2 },
                new { FID = 11, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FISDEFAULTINNERACCT = "1", FORGSETGROUP = "2", FCREATEORGID = 1, FUseOrgId = 2, FMAPPINGORGID = 2 },
                new { FID = 12, FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FISDEFAULTINNERACCT = "1", FORGSETGROUP = "2", FCREATEORGID = 1, FUseOrgId = 1, FMAPPINGORGID = 1 });
            ctx.Insert("BD_BANK", new { FID = 21, FNumber = "ICBC" }, new { FID = 22, FNumber = "ABC" });
            // Up types drive the proposed amount: 31 is type 1 with a minimum of 100, 33 is type 2
            // with a fixed 3000, and 34 is type 3, keeping 1000 with a minimum of 100. Account 32
            // has account type "1" and no funds-up flag, and it never appears in the account
            // look-ups.
            ctx.Insert("CN_BANKACNT",
                new { FID = 31, FNumber = "622201", FName = "分公司工行", FBANKID = 21, FACCOUNTTYPE = "0", FIsFundUp = 1, FUpType = 1, FMinUpAmount = 100m, FIsSupBank = 1 },
                new { FID = 32, FNumber = "622202", FName = "工行内部", FBANKID = 21, FACCOUNTTYPE = "1" },
                new { FID = 33, FNumber = "622203", FName = "分公司农行", FBANKID = 22, FACCOUNTTYPE = "0", FIsFundUp = 1, FUpType = 2, FUpAmount = 3000m },
                new { FID = 34, FNumber = "622204", FName = "留底户", FBANKID = 22, FACCOUNTTYPE = "0", FIsFundUp = 1, FUpType = 3, FBaseAmount = 1000m, FMinUpAmount = 100m });
            // Only 41 and 42 (category 1) are listed by the settle type look-up; picking 42 clears
            // the bank fields, picking 41 clears the note.
            ctx.Insert("BD_SETTLETYPE",
                new { FID = 41, FTYPE = 2, FSETTLECATEGORY = 1 },
                new { FID = 42, FTYPE = 3, FSETTLECATEGORY = 1 },
                new { FID = 43, FTYPE = 1, FSETTLECATEGORY = 19 });
            // Notes 51 and 54 are what the look-up lists for org 2; 52, 53 and 55 differ from them
            // in status, currency or org respectively.
            ctx.Insert("CN_BILLRECEIVABLE",
                new { FID = 51, FBILLID = 51, FSETTLESTATUS = 0, FCURRENCYID = Seed.CNY, FPAYORGID = 2, FSETTLEORGID = 2 },
                new { FID = 52, FBILLID = 52, FSETTLESTATUS = 1, FCURRENCYID = Seed.CNY, FPAYORGID = 2, FSETTLEORGID = 2 },
                new { FID = 53, FBILLID = 53, FSETTLESTATUS = 4, FCURRENCYID = Seed.USD, FPAYORGID = 2, FSETTLEORGID = 2 },
                new { FID = 54, FBILLID = 54, FSETTLESTATUS = 4, FCURRENCYID = Seed.CNY, FPAYORGID = 2, FSETTLEORGID = 2 },
                new { FID = 55, FBILLID = 55, FSETTLESTATUS = 0, FCURRENCYID = Seed.CNY, FPAYORGID = 1, FSETTLEORGID = 1 });
            // Scan point 61 is flagged default, so new bills take it; 60 is used by a bill
            // inserted directly in the list test.
            ctx.Insert("ASC_ScanPoint", new { FID = 60, FNumber = "SP60", FORGID = 1, FISDEFAULT = 0 }, new { FID = 61, FNumber = "SP61", FORGID = 1, FISDEFAULT = 1 });
            return ctx;
        }

        /// <summary>
        /// Stores the switch as the bool's string form; with no row at all, the imaging test shows
        /// scan controls hidden.
        /// </summary>
        private static void SetImaging(Context ctx, bool on) =>
            ctx.Insert("BOS_SysParameter", new { FCATEGORY = "ASC_SysParameter", FORGID = 0, FACCTBOOKID = 0, FKEY = "FUseImageSystem", FVALUE = on.ToString() });

        /// <summary>
        /// Writes a bill header straight to the table, bypassing the form, with the current user as
        /// creator; scanPoint may be null to model a bill with no scan point.
        /// </summary>
        private static void InsertBill(Context ctx, long id, string no, object scanPoint, decimal amount) =>
            ctx.Insert(Form, new { FID = id, FBillNo = no, FFundsOrgID = 1, FScanPoint = scanPoint, FCREATORID = ctx.UserId, FDate = "2026-03-05 00:00:00", FTOTALAMOUNT = amount });

        /// <summary>
        /// Returns the base-data ID on the given entry row; tests assert 0 for an empty field.
        /// </summary>
        private static long Id(DynamicFormView v, string key, int row = 0) => v.Model.GetBaseDataID(key, row);

        /// <summary>
        /// pk defaults to FID; org look-ups pass "FOrgID" because their rows key on that column.
        /// </summary>
        private static long[] Ids(DynamicObjectCollection rows, string pk = "FID") => rows.Select(r => Convert.ToInt64(r[pk])).ToArray();

        /// <summary>
        /// Sorts by object key as strings so the order is stable, "501" before "502".
        /// </summary>
        private static List<DynamicObject> ScanRequests(Context ctx) => Store.Read(ctx, "SELECT * FROM ASC_ScanRequest").OrderBy(r => Convert.ToString(r["FOBJECTKEYVALUE"])).ToList();

        /// <summary>
        /// Fixed column order lets a request compare against a string array: index 2 is the bill
        /// number, 4 the user name, 6 the amount.
        /// </summary>
        private static string[] Sent(DynamicObject r) =>
            new[] { "FOBJECTTYPEID", "FOBJECTKEYVALUE", "FBILLNO", "FSCAN", "FUSER", "FDATE", "FAMOUNT" }.Select(c => Convert.ToString(r[c])).ToArray();

        [Fact]
        public void UP1_ChangingTheUnitClearsItsAccountsAndTakesItsDefaultInnerAccount()
        {
            var view = NewContext().OpenBill(Form);
            Assert.Equal(12, Id(view, "FOrgInnerActID")); // the new bill's row (unit 1) got its default
            view.UpdateValue("FEntryBankID", 21);
            view.UpdateValue("FOrgAccountID", 31);
            // Changing the unit clears the row's bank and account and replaces the inner account
            // with org 2's default.
            view.UpdateValue("FOrgId", 2);
            Assert.Equal(0, Id(view, "FEntryBankID"));
            Assert.Equal(0, Id(view, "FOrgAccountID"));
            Assert.Equal(11, Id(view, "FOrgInnerActID")); // 10 is forbidden
            // Org 3 has no inner account seeded, so the field ends empty.
            view.UpdateValue("FOrgId", 3);
            Assert.Equal(0, Id(view, "FOrgInnerActID"));
        }

        [Fact]
        public void UP2_SettleTypeClearsBanksOrNotesByItsNewOrClearedType()
        {
            var view = NewContext().OpenBill(Form);
            view.UpdateValue("FBankID", 21);
            view.UpdateValue("FEntryBankID", 21);
            view.UpdateValue("FRECBILLID", 51);
            // Type 42 clears both bank fields but leaves the note, while type 41 then clears the
            // note.
            view.UpdateValue("FSettleTypeID", 42);
            Assert.Equal(0, Id(view, "FBankID"));
            Assert.Equal(0, Id(view, "FEntryBankID"));
            Assert.Equal(51, Id(view, "FRECBILLID"));
            view.UpdateValue("FSettleTypeID", 41);
            Assert.Equal(0, Id(view, "FRECBILLID"));
            // Bank is re-entered under type 42 so that clearing the type has a value to clear.
            view.UpdateValue("FSettleTypeID", 42);
            view.UpdateValue("FEntryBankID", 21);
            view.UpdateValue("FSettleTypeID", null); // cleared: the old type decides
            Assert.Equal(0, Id(view, "FEntryBankID"));
        }

        [Fact]
        public void UP3_ANoteSetsItsPayingOrgWithoutClearingTheRow()
        {
            var view = NewContext().OpenBill(Form);
            view.InvokeOperation("NewEntry", Entry);
            view.UpdateValue("FEntryBankID", 21, 1);
            // Picking note 51 on row 1 sets that row's unit to its paying org 2 and org 2's inner
            // account 11, while the bank entered before stays.
            view.UpdateValue("FRECBILLID", 51, 1);
            Assert.Equal(2, Id(view, "FOrgId", 1));
            Assert.Equal(21, Id(view, "FEntryBankID", 1));
            Assert.Equal(11, Id(view, "FOrgInnerActID", 1));
        }

        [Fact]
        public void UP4_NoteLookUpListsOpenNotesOfTheUnitNotYetOnTheBill()
        {
            var view = NewContext().OpenBill(Form);
            view.UpdateValue("FOrgId", 2);
            // Only org 2's notes 51 and 54 are listed; org 1's note 55 is not.
            Assert.Equal(new long[] { 51, 54 }, Ids(view.F7("FRECBILLID")));
            view.PickLookUp("FRECBILLID", 51);
            view.InvokeOperation("NewEntry", Entry);
            // A row with no unit opens no look-up (null) and instead shows a message asking for
            // the unit first.
            Assert.Null(view.F7("FRECBILLID", 1));
            Assert.Equal("请先录入单位的内容！", view.LastMessage());
            view.UpdateValue("FOrgId", 2, 1);
            // Note 51 is already on row 0, so row 1 lists only 54.
            Assert.Equal(new long[] { 54 }, Ids(view.F7("FRECBILLID", 1)));
        }

        [Fact]
        public void UP4_AccountAndSettleTypeLookUpsKeepUsableRows()
        {
            var view = NewContext().OpenBill(Form);
            view.UpdateValue("FEntryBankID", 21);
            // With bank 21 on the row, the unit account look-up keeps only 31, whereas FBANKACTID
            // lists every funds-up account regardless of bank.
            Assert.Equal(new long[] { 31 }, Ids(view.F7("FOrgAccountID")));
            Assert.Equal(new long[] { 31, 33, 34 }, Ids(view.F7("FBANKACTID")));
            // Settle type 43 (category 19) is left out.
            Assert.Equal(new long[] { 41, 42 }, Ids(view.F7("FSettleTypeID")));
        }

        [Fact]
        public void UP4_OrgLookUpsListCashierStartedOrgs()
        {
            var view = NewContext().OpenBill(Form);
            // Org 3 is missing from both org look-ups, and picking it by number is refused.
            Assert.Equal(new long[] { 1, 2 }, Ids(view.F7("FFundsOrgID"), "FOrgID"));
            Assert.Equal(new long[] { 1, 2 }, Ids(view.F7("FOrgId"), "FOrgID"));
            Assert.False(view.SetItemValueByNumber("FOrgId", "300"));
            Assert.True(view.SetItemValueByNumber("FOrgId", "200"));
            Assert.Equal(2, Id(view, "FOrgId"));
        }

        [Fact]
        public void CM6_OrgLookUpsKeepPermittedOrgs()
        {
            var ctx = NewContext();
            // A permission row for org 2 narrows both org look-ups to that org, so org 1 ("100")
            // is refused as funds org.
            ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = Form, FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = 2 });
            var view = ctx.OpenBill(Form);
            Assert.Equal(new long[] { 2 }, Ids(view.F7("FOrgId"), "FOrgID"));
            Assert.Equal(new long[] { 2 }, Ids(view.F7("FFundsOrgID"), "FOrgID"));
            Assert.False(view.SetItemValueByNumber("FFundsOrgID", "100"));
            Assert.True(view.SetItemValueByNumber("FFundsOrgID", "200"));
        }

        [Fact]
        public void UP5_NewBillTakesTheDefaultScanPointAndRate()
        {
            var view = NewContext().OpenBill(Form);
            // 61 is the default scan point, and a new bill's exchange rate starts at 1.
            Assert.Equal(61, Id(view, "FScanPoint"));
            Assert.Equal(1m, view.Model.GetValue("FEXCHANGERATE"));
        }

        [Fact]
        public void UP5_NewRowStartsWithoutUnitButACopiedRowKeepsIt()
        {
            var view = NewContext().OpenBill(Form);
            view.UpdateValue("FOrgId", 2);
            view.InvokeOperation("NewEntry", Entry);
            // A blank new row has neither unit nor inner account, while the copy of row 0 (now row
            // 2) keeps unit 2 and account 11.
            Assert.Equal(0, Id(view, "FOrgId", 1));
            Assert.Equal(0, Id(view, "FOrgInnerActID", 1));
            view.InvokeOperation("CopyEntryRow", Entry, 0);
            Assert.Equal(2, Id(view, "FOrgId", 2));
            Assert.Equal(11, Id(view, "FOrgInnerActID", 2));
        }

        [Fact]
        public void CM5_RowCountFollowsAddDeleteAndSave()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill(Form);
            view.InvokeOperation("NewEntry", Entry);
            view.InvokeOperation("CopyEntryRow", Entry, 0);
            // FCount tracks rows as they are added, 3 after a new and a copied row, and falls to 2
            // after deleting row 2.
            Assert.Equal(3, view.Model.GetValue("FCount"));
            view.InvokeOperation("DeleteEntry", Entry, 2);
            Assert.Equal(2, view.Model.GetValue("FCount"));
            view.UpdateValue("FAmount", 100m, 0); // line 2 is left blank
            view.InvokeOperation("Save");
            // Save drops the blank row, so both the stored FCount and the stored entry rows come
            // to 1.
            Assert.Equal((1L, 1), ((long)Store.Read(ctx, "SELECT FCount FROM SC_FundsUp")[0]["FCount"], Store.Read(ctx, "SELECT * FROM FFUNDSUPENTRY").Count));
        }

        [Fact]
        public void UP6_PickedAccountProposesTheCashierBalance()
        {
            var ctx = NewContext();
            // Account 31 is type 1, so the whole 5000 balance is proposed because it is at least
            // the 100 minimum.
            ctx.Insert("CN_BankAcntBalance", new { FORGID = 2, FBANKACNTID = 31, FCURRENCYID = Seed.CNY, FAMOUNT = 5000m });
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FOrgId", 2);
            view.UpdateValue("FOrgAccountID", 31);
            Assert.Equal(5000m, view.Model.GetValue("FAmount"));
        }

        [Fact]
        public void UP6_BankLinkBalanceAndCurrencyChangeRecomputeEveryRow()
        {
            var ctx = NewContext();
            ctx.Insert("CN_BankAcntBalance",
                new { FORGID = 2, FBANKACNTID = 31, FCURRENCYID = Seed.CNY, FAMOUNT = 5000m },
                new { FORGID = 2, FBANKACNTID = 33, FCURRENCYID = Seed.USD, FAMOUNT = 4000m });
            ctx.Insert("WB_BankBalance", new { FACCNO = "622201", FCURRENCYCODE = "CNY", FBALANCE = 8000m }, new { FACCNO = "622201", FCURRENCYCODE = "USD", FBALANCE = 50m });
            // With the from-bank parameter on, the balance comes from WB_BankBalance, keyed by
            // account number and currency code, so account 31 proposes 8000 instead of the
            // cashier's 5000.
            ctx.Insert("BOS_SysParameter", new { FCATEGORY = "SC_SystemParameter", FORGID = 0, FACCTBOOKID = 0, FKEY = SystemParaKeyConst.SC_FIsFromBank, FVALUE = true });
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FOrgId", 2);
            view.UpdateValue("FOrgAccountID", 31);
            Assert.Equal(8000m, view.Model.GetValue("FAmount"));
            view.InvokeOperation("NewEntry", Entry);
            view.UpdateValue("FOrgId", 2, 1);
            view.UpdateValue("FOrgAccountID", 33, 1);
            // Changing the header currency to USD recomputes every row: row 0's USD bank balance
            // of 50 is below the 100 minimum, giving 0 and the warning, while row 1 gets account
            // 33's fixed 3000.
            view.UpdateValue("FCURRENCYID", Seed.USD);
            Assert.Equal(0m, view.Model.GetValue("FAmount", 0));
            Assert.Equal(3000m, view.Model.GetValue("FAmount", 1));
            Assert.Equal("单位账号 [分公司工行] 的最新余额小于最小上划金额，本次不上划。", view.LastMessage());
        }

        [Theory]
        [InlineData(33, 2000, 0, "单位账号 [分公司农行] 的最新余额小于上划定额，本次不上划。")]
        [InlineData(34, 1500, 500, null)]
        [InlineData(34, 1050, 0, "单位账号 [留底户] 的留底后金额小于最小上划金额，本次不上划。")]
        public void UP6_UpTypeDecidesTheAmount(int account, int balance, int amount, string warning)
        {
            var ctx = NewContext();
            ctx.Insert("CN_BankAcntBalance", new { FORGID = 2, FBANKACNTID = account, FCURRENCYID = Seed.CNY, FAMOUNT = (decimal)balance });
            var view = ctx.OpenBill(Form);
            view.UpdateValue("FOrgId", 2);
            // The preset 9 shows that picking the account overwrites the amount even when the
            // result is 0.
            view.Model.SetValue("FAmount", 9m);
            view.UpdateValue("FOrgAccountID", account);
            Assert.Equal((decimal)amount, view.Model.GetValue("FAmount"));
            Assert.Equal(warning, view.Messages.FirstOrDefault(m => m.Kind == "Warning")?.Text);
        }

        [Fact]
        public void UP7_ListOpenedForOneBillShowsOnlyThatBill()
        {
            var ctx = NewContext();
            InsertBill(ctx, 501, "SJSH501", 61, 100m);
            InsertBill(ctx, 502, "SJSH502", 61, 200m);
            // The BillPrimaryKeys parameter narrows the list to bill 502, while a plain open shows
            // both bills.
            Assert.Equal(new long[] { 502 }, Ids(ctx.OpenList(Form, ("BillPrimaryKeys", 502)).ListRows()));
            Assert.Equal(2, ctx.OpenList(Form).ListRows().Count);
            // Creating this list view with the extra true flag makes Open throw KDException.
            Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, new ListOpenParameter(Form), true).Open());
        }

        [Fact]
        public void CM10_ScanFromTheBillSendsItsRequest()
        {
            var ctx = NewContext();
            InsertBill(ctx, 501, "SJSH501", 61, 1500.5m);
            // Clicking tbBtnCover on an edited bill queues one request with form ID, bill ID,
            // number, scan point number, creator name, date without time, and total.
            ctx.OpenBill(Form, 501, OperationStatus.EDIT).ClickBarItem("tbBtnCover");
            var sent = ScanRequests(ctx);
            Assert.Equal(new[] { Form, "501", "SJSH501", "SP61", "管理员", "2026-03-05", "1500.5" }, Sent(Assert.Single(sent)));
            ctx.Insert(Form, new { FID = 502, FBillNo = "SJSH502", FFundsOrgID = 1, FScanPoint = 61, FDate = "2026-03-05 00:00:00", FTOTALAMOUNT = 1m }); // no creator
            ctx.OpenBill(Form, 502, OperationStatus.EDIT).ClickBarItem("tbBtnCover");
            // A bill with no creator sends an empty user name rather than failing.
            Assert.Equal("", Sent(ScanRequests(ctx)[1])[4]);
            // a copy's total is the sum of its rows
            ctx.Insert(Entry, new { FEntryID = 1, FID = 501, FSeq = 1, FAmount = 100m }, new { FEntryID = 2, FID = 501, FSeq = 2, FAmount = 50m });
            // Opening a copy of 501 recomputes the total from its rows, 100 + 50 = 150, not the
            // stored 1500.5.
            Assert.Equal(150m, ctx.OpenBill(Form, 501, OperationStatus.ADDNEW, CreateFrom.Copy).Model.GetValue("FTOTALAMOUNT"));
        }

        [Fact]
        public void CM10_ABillMadeInTheFormSendsItsNumberAndTotal()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill(Form);
            view.InvokeOperation("NewEntry", Entry);
            view.UpdateValue("FAmount", 100m, 0);
            view.UpdateValue("FAmount", 250.5m, 1);
            // Save assigns the number checked below, and the total sent is the row sum 100 + 250.5
            // = 350.5.
            Assert.True(view.InvokeOperation("Save"));
            view.ClickBarItem("tbBtnCover");
            var sent = Sent(Assert.Single(ScanRequests(ctx)));
            Assert.Equal(("SC_FundsUp-100001", "350.5"), (sent[2], sent[6]));
        }

        [Fact]
        public void CM10_BillWithoutScanPointSendsNothing()
        {
            var ctx = NewContext();
            InsertBill(ctx, 501, "SJSH501", null, 1m);
            var view = ctx.OpenBill(Form, 501, OperationStatus.EDIT);
            view.ClickBarItem("tbBtnCover");
            // A bill with no scan point only gets a message naming its number, and nothing is
            // queued.
            Assert.Equal("SJSH501未设置扫描点", view.LastMessage());
            Assert.Empty(ScanRequests(ctx));
        }

        [Fact]
        public void CM11_ScanFromTheListSendsOneRequestPerSelectedBill()
        {
            var ctx = NewContext();
            InsertBill(ctx, 501, "SJSH501", 61, 100m);
            InsertBill(ctx, 502, "SJSH502", 60, 250.75m);
            InsertBill(ctx, 503, "SJSH503", null, 1m);
            var list = ctx.OpenList(Form);
            list.ClickBarItem("tbBtnCover"); // nothing selected
            Assert.Equal("请选择需要扫描的单据！", list.LastMessage());
            // One request per selected bill; sorted by key, sent[1] is bill 502 with scan point
            // SP60.
            list.SelectRows(501, 502);
            list.ClickBarItem("tbBtnCover");
            var sent = ScanRequests(ctx);
            Assert.Equal(2, sent.Count);
            Assert.Equal(new[] { Form, "502", "SJSH502", "SP60", "管理员", "2026-03-05", "250.75" }, Sent(sent[1]));
            // If any selected bill lacks a scan point, nothing is sent, not even for 501, so the
            // count stays 2.
            list.SelectRows(501, 503);
            list.ClickBarItem("tbBtnCover");
            Assert.Equal("SJSH503未设置扫描点", list.LastMessage());
            Assert.Equal(2, ScanRequests(ctx).Count);
        }

        [Fact]
        public void CM12_ImagingOffHidesScanControlsOnMakesScanPointRequired()
        {
            var ctx = NewContext();
            var bill = ctx.OpenBill(Form);
            var list = ctx.OpenList(Form);
            // With the imaging parameter unset, all three scan bar items are hidden on both bill
            // and list.
            foreach (var key in new[] { "tbViewImage", "tbBtnCover", "tbBtnCoverView" })
            {
                Assert.False(bill.GetMainBarItem(key).Visible);
                Assert.False(list.GetMainBarItem(key).Visible);
            }
            Assert.False(bill.GetControl("FScanPoint").Visible);
            // Turning imaging on only takes effect in views opened afterwards, which is why the
            // bill is reopened; there the scan point also becomes required.
            SetImaging(ctx, true);
            bill = ctx.OpenBill(Form);
            Assert.True(bill.GetMainBarItem("tbBtnCover").Visible && bill.GetControl("FScanPoint").Visible);
            Assert.True(((FieldEditor)bill.GetControl("FScanPoint")).MustInput);
            Assert.True(ctx.OpenList(Form).GetMainBarItem("tbBtnCover").Visible);
        }
    }
}
