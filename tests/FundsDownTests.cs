using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Core;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class FundsDownTests
    {
        const string Down = "SC_FundsDown", Entry = "FFundsDownEntry";

        /// <summary>Settle types, banks and accounts, an inner account of org 2 opened by org 1, a scan point, org 3 without cashier.</summary>
        private static Context NewContext()
        {
            var ctx = TestHost.NewContext();
            ctx.Insert("ORG_Organizations", new { FOrgID = 3, FNumber = "300", FName = "未启用", FOrgFunctions = "101" });
            ctx.Insert("BD_SETTLETYPE",
                new { FID = 1, FNumber = "JSFS02", FName = "电汇", FTYPE = "2", FSETTLECATEGORY = "1" },
                new { FID = 2, FNumber = "JSFS03", FName = "票据", FTYPE = "3", FSETTLECATEGORY = "2" },
                new { FID = 3, FNumber = "JSFS19", FName = "内部", FTYPE = "2", FSETTLECATEGORY = "19" },
                new { FID = 9, FNumber = "JSFS09", FName = "现金", FTYPE = "1", FSETTLECATEGORY = "0" });
            ctx.Insert("BD_BANK", new { FID = 1, FNumber = "B1", FName = "工行" }, new { FID = 2, FNumber = "B2", FName = "建行" });
            ctx.Insert("CN_BANKACNT",
                new { FID = 11, FNumber = "A11", FBANKID = 1, FINNERACCOUNTID = 0 },
                new { FID = 12, FNumber = "A12", FBANKID = 2, FINNERACCOUNTID = 0 },
                new { FID = 13, FNumber = "A13", FBANKID = 2, FINNERACCOUNTID = 31 });
            ctx.Insert("CN_INNERACCOUNT", new { FID = 31, FNumber = "NB31", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A", FISDEFAULTINNERACCT = "1", FORGSETGROUP = "2", FCREATEORGID = 1, FUSEORGID = 2, FMAPPINGORGID = 2 });
            ctx.Insert("ASC_ScanPoint", new { FID = 5, FNumber = "SP01", FName = "扫描点", FORGID = 1, FISDEFAULT = "1" });
            ctx.Insert("SEC_User", new { FUserID = 100001, FNumber = "admin", FName = "administrator" });
            return ctx;
        }

        private static long[] Ids(DynamicFormView view, string key, string pk = "FID", int row = 0) =>
            view.F7(key, row).Select(r => Convert.ToInt64(r[pk])).OrderBy(i => i).ToArray();

        private static void InsertBill(Context ctx, long id, string billNo, object scanPoint)
        {
            ctx.Insert(Down, new { FID = id, FBillNo = billNo, FDate = "2026-03-05", FFundsOrgID = 1, FCURRENCYID = 1, FScanPoint = scanPoint, FCREATORID = 100001, FTOTALAMOUNT = 500m });
        }

        [Fact]
        public void DN1_HeaderSettleTypeLookUpFollowsFundsControlAndGoesToEveryRow()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill(Down);
            Assert.Equal(new long[] { 1, 9 }, Ids(view, "FHSettleTypeID"));
            ctx.Insert("BOS_SysParameter", new { FCATEGORY = "SC_SystemParameter", FORGID = 0, FACCTBOOKID = 0, FKEY = SystemParaKeyConst.SC_FFundsControl, FVALUE = "true" });
            Assert.Equal(new long[] { 1, 2 }, Ids(view, "FHSettleTypeID"));

            view.InvokeOperation("NewEntry", Entry);
            view.UpdateValue("FHSettleTypeID", 2L);
            Assert.Equal(new long[] { 2, 2 }, new[] { 0, 1 }.Select(r => view.Model.GetBaseDataID("FSettleTypeID", r)).ToArray());
        }

        [Fact]
        public void DN2_AccountLookUpsListTheAccountsOfTheChosenBank()
        {
            var view = NewContext().OpenBill(Down);
            Assert.Equal(new long[] { 11, 12, 13 }, Ids(view, "FBankActID"));
            view.UpdateValue("FBankID", 1L);
            Assert.Equal(new long[] { 11 }, Ids(view, "FBankActID"));
            view.UpdateValue("FEntryBankID", 2L, 0);
            Assert.Equal(new long[] { 12, 13 }, Ids(view, "FOrgAccountID"));
        }

        [Fact]
        public void DN2_NoteLookUpListsSettledNotesOfTheFundsOrgNotYetUsed()
        {
            var ctx = NewContext();
            ctx.Insert("CN_BILLRECEIVABLE",
                new { FID = 41, FBILLID = 41, FNumber = "N41", FSETTLESTATUS = 0, FCURRENCYID = 1, FPAYORGID = 1, FSETTLEORGID = 1 },
                new { FID = 42, FBILLID = 42, FNumber = "N42", FSETTLESTATUS = 4, FCURRENCYID = 1, FPAYORGID = 1, FSETTLEORGID = 1 },
                new { FID = 43, FBILLID = 43, FNumber = "N43", FSETTLESTATUS = 1, FCURRENCYID = 1, FPAYORGID = 1, FSETTLEORGID = 1 },
                new { FID = 44, FBILLID = 44, FNumber = "N44", FSETTLESTATUS = 0, FCURRENCYID = 7, FPAYORGID = 1, FSETTLEORGID = 1 },
                new { FID = 45, FBILLID = 45, FNumber = "N45", FSETTLESTATUS = 0, FCURRENCYID = 1, FPAYORGID = 2, FSETTLEORGID = 2 });
            var view = ctx.OpenBill(Down);
            Assert.Equal(new long[] { 41, 42 }, Ids(view, "FRECBILLID"));
            view.UpdateValue("FRECBILLID", 41L, 0);
            view.InvokeOperation("NewEntry", Entry);
            Assert.Equal(new long[] { 42 }, Ids(view, "FRECBILLID", row: 1));

            view.UpdateValue("FFundsOrgID", null);
            Assert.Null(view.F7("FRECBILLID", 1));
            Assert.Equal("请先录入资金组织的内容！", view.LastMessage());
        }

        [Fact]
        public void DN3_ContactOrgChangeClearsTheRowAndTakesTheDefaultInnerAccount()
        {
            var view = NewContext().OpenBill(Down);
            view.UpdateValue("FEntryBankID", 2L, 0);
            view.UpdateValue("FOrgAccountID", 12L, 0);
            view.UpdateValue("FOrgId", 2L, 0);
            Assert.Equal(0, view.Model.GetBaseDataID("FEntryBankID", 0));
            Assert.Equal(0, view.Model.GetBaseDataID("FOrgAccountID", 0));
            Assert.Equal(31, view.Model.GetBaseDataID("FOrgInnerActID", 0));

            view.UpdateValue("FOrgId", 1L, 0); // no inner account of org 1 opened by the funds org
            Assert.Equal(0, view.Model.GetBaseDataID("FOrgInnerActID", 0));
        }

        [Fact]
        public void DN4_PushedBillDropsInnerAccountsNotMappedToTheRowsOrg()
        {
            var ctx = NewContext();
            InsertBill(ctx, 21, "ZJXB021", 5);
            ctx.Insert(Entry,
                new { FEntryID = 1, FID = 21, FSeq = 1, FOrgId = 2, FOrgAccountID = 13, FOrgInnerActID = 31, FSourceBillType = "SC_FundsApply", FSourceBillNo = "QK810" },
                new { FEntryID = 2, FID = 21, FSeq = 2, FOrgId = 1, FOrgAccountID = 13, FOrgInnerActID = 31 },
                new { FEntryID = 3, FID = 21, FSeq = 3, FOrgId = 1, FOrgAccountID = 12, FOrgInnerActID = 31 });
            var view = ctx.OpenBill(Down, 21, OperationStatus.EDIT, CreateFrom.Push);
            Assert.Equal(new long[] { 31, 0, 31 }, new[] { 0, 1, 2 }.Select(r => view.Model.GetBaseDataID("FOrgInnerActID", r)).ToArray());
            // opened as it was saved, the same rows keep their inner accounts
            view = ctx.OpenBill(Down, 21, OperationStatus.EDIT);
            Assert.Equal(31, view.Model.GetBaseDataID("FOrgInnerActID", 1));
            // a copy is not pushed from the source
            Assert.Null(ctx.OpenBill(Down, 21, OperationStatus.ADDNEW, CreateFrom.Copy).Model.GetValue("FSourceBillNo", 0));
        }

        [Fact]
        public void DN5_NewRowTakesTheHeaderSettleTypeAndACopiedRowLosesItsSource()
        {
            var view = NewContext().OpenBill(Down);
            view.UpdateValue("FHSettleTypeID", 1L);
            view.UpdateValue("FOrgId", 2L, 0);
            view.UpdateValue("FSourceBillType", "SC_FundsApply", 0);
            view.UpdateValue("FSourceBillNo", "ZJQK001", 0);

            view.InvokeOperation("NewEntry", Entry);
            Assert.Equal(0, view.Model.GetBaseDataID("FOrgId", 1));
            Assert.Equal(0, view.Model.GetBaseDataID("FOrgInnerActID", 1));
            Assert.Equal(1, view.Model.GetBaseDataID("FSettleTypeID", 1));
            Assert.Equal(2, view.Model.GetValue("FCount"));

            view.InvokeOperation("CopyEntryRow", Entry, 0);
            Assert.Equal(2, view.Model.GetBaseDataID("FOrgId", 2));
            Assert.Equal(31, view.Model.GetBaseDataID("FOrgInnerActID", 2));
            Assert.Null(view.Model.GetValue("FSourceBillType", 2));
            Assert.Null(view.Model.GetValue("FSourceBillNo", 2));
            Assert.Equal("ZJQK001", view.Model.GetValue("FSourceBillNo", 0));
        }

        [Fact]
        public void DN6_NewBillTakesTheFundsOrgsScanPointAndRate()
        {
            var view = NewContext().OpenBill(Down);
            Assert.Equal(5, view.Model.GetBaseDataID("FScanPoint"));
            Assert.Equal(Seed.CNY, view.Model.GetBaseDataID("FCURRENCYID"));
            Assert.Equal(1m, view.Model.GetValue("FEXCHANGERATE"));
            view.UpdateValue("FCURRENCYID", Seed.USD);
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE"));
        }

        [Fact]
        public void CM7_NoCashierStartedCancelsANewBillBeforeTheLicenceCheck()
        {
            var ctx = NewContext();
            var e = new PreOpenFormEventArgs(ctx, new DynamicFormOpenParameter(Down));
            Assert.Contains("许可", Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, e.OpenParameter).PreOpenForm(e)).Message);
            Assert.False(e.Cancel);

            Store.Execute(ctx, "DELETE FROM BOS_SysParameter WHERE FKEY = 'CNStartDate'");
            e = new PreOpenFormEventArgs(ctx, new DynamicFormOpenParameter(Down));
            Assert.Contains("许可", Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, e.OpenParameter).PreOpenForm(e)).Message);
            Assert.True(e.Cancel);
            Assert.Equal("出纳管理系统中没有组织设置启用，不能进行业务操作，请在出纳管理启用日期中启用！", e.CancelMessage);

            // an existing bill, or a single-org data centre, is not stopped by the gate
            e = new PreOpenFormEventArgs(ctx, new DynamicFormOpenParameter(Down) { PkValue = 21, Status = OperationStatus.EDIT });
            Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, e.OpenParameter).PreOpenForm(e));
            Assert.False(e.Cancel);
            ctx.IsMultiOrg = false;
            e = new PreOpenFormEventArgs(ctx, new DynamicFormOpenParameter(Down));
            Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, e.OpenParameter).PreOpenForm(e));
            Assert.False(e.Cancel);
        }

        [Fact]
        public void CM8_NewBillDropsAFundsOrgWithoutCashierStartDate()
        {
            var ctx = NewContext();
            Assert.Equal(1, ctx.OpenBill(Down).Model.GetBaseDataID("FFundsOrgID"));
            ctx.CurrentOrganizationInfo = new OrganizationInfo { ID = 3 };
            var view = ctx.OpenBill(Down);
            Assert.Equal(0, view.Model.GetBaseDataID("FFundsOrgID"));
            Assert.Equal(0, view.Model.GetBaseDataID("FScanPoint"));
        }

        [Fact]
        public void CM9_OrgLookUpsListCashierStartedOrgsAndAFundsOrgChangeClearsTheAccount()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill(Down);
            Assert.Equal(new long[] { 1, 2 }, Ids(view, "FFundsOrgID", "FOrgID"));
            Assert.Equal(new long[] { 1, 2 }, Ids(view, "FOrgId", "FOrgID"));
            Assert.Equal(new long[] { 1, 2 }, Ids(ctx.OpenBill("SC_FundsApply"), "FPAYORGID", "FOrgID"));
            Assert.False(view.SetItemValueByNumber("FOrgId", "300", 0));

            ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = Down, FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = 2 });
            Assert.Equal(new long[] { 2 }, Ids(view, "FFundsOrgID", "FOrgID"));

            view.UpdateValue("FBankActID", 11L);
            view.UpdateValue("FFundsOrgID", 2L);
            Assert.Equal(0, view.Model.GetBaseDataID("FBankActID"));

            Store.Execute(ctx, "DELETE FROM BOS_SysParameter WHERE FKEY = 'CNStartDate'");
            Assert.Empty(view.F7("FOrgId", 0));
        }

        [Fact]
        public void CM10_ScanButtonSendsTheBillOrNamesTheMissingScanPoint()
        {
            var ctx = NewContext();
            InsertBill(ctx, 21, "ZJXB021", 5);
            InsertBill(ctx, 22, "ZJXB022", null);
            ctx.OpenBill(Down, 21, OperationStatus.EDIT).ClickBarItem("tbBtnCover");
            var sent = Store.Read(ctx, "SELECT * FROM ASC_ScanRequest").Single();
            Assert.Equal(new object[] { Down, "21", "ZJXB021", "SP01", "administrator", "2026-03-05", "500" },
                new[] { "FOBJECTTYPEID", "FOBJECTKEYVALUE", "FBILLNO", "FSCAN", "FUSER", "FDATE", "FAMOUNT" }.Select(k => (object)Convert.ToString(sent[k])).ToArray());

            var view = ctx.OpenBill(Down, 22, OperationStatus.EDIT);
            view.ClickBarItem("tbBtnCover");
            Assert.Equal("ZJXB022未设置扫描点", view.LastMessage());
            Assert.Single(Store.Read(ctx, "SELECT * FROM ASC_ScanRequest"));
        }

        [Fact]
        public void CM11_ListScanSendsEverySelectedBill()
        {
            var ctx = NewContext();
            InsertBill(ctx, 21, "ZJXB021", 5);
            InsertBill(ctx, 22, "ZJXB022", 5);
            InsertBill(ctx, 23, "ZJXB023", 5);
            var list = ctx.OpenList(Down);
            list.ClickBarItem("tbBtnCover"); // nothing selected
            Assert.Equal("请选择需要扫描的单据！", list.LastMessage());
            list.SelectRows(21, 23);
            list.ClickBarItem("tbBtnCover");
            var sent = Store.Read(ctx, "SELECT * FROM ASC_ScanRequest ORDER BY FBILLNO");
            Assert.Equal(new[] { "ZJXB021", "ZJXB023" }, sent.Select(r => Convert.ToString(r["FBILLNO"])).ToArray());
            Assert.All(sent, r => Assert.Equal("SP01|administrator|2026-03-05|500", string.Join("|", r["FSCAN"], r["FUSER"], r["FDATE"], r["FAMOUNT"])));

            Store.Execute(ctx, "UPDATE SC_FundsDown SET FScanPoint = NULL WHERE FID = 23");
            list.ClickBarItem("tbBtnCover");
            Assert.Equal("ZJXB023未设置扫描点", list.LastMessage());
            Assert.Equal(2, Store.Read(ctx, "SELECT * FROM ASC_ScanRequest").Count);
        }

        [Fact]
        public void CM12_ImagingOffHidesTheScanButtonsOnMakesTheScanPointRequired()
        {
            var ctx = NewContext();
            var bill = ctx.OpenBill(Down);
            var list = ctx.OpenList(Down);
            foreach (var key in new[] { "tbViewImage", "tbBtnCover", "tbBtnCoverView" })
            {
                Assert.False(bill.GetMainBarItem(key).Visible);
                Assert.False(list.GetMainBarItem(key).Visible);
            }
            Assert.False(bill.GetControl("FScanPoint").Visible);

            ctx.Insert("BOS_SysParameter", new { FCATEGORY = "ASC_SysParameter", FORGID = 0, FACCTBOOKID = 0, FKEY = "FUseImageSystem", FVALUE = "True" });
            bill = ctx.OpenBill(Down);
            Assert.True(bill.GetMainBarItem("tbBtnCover").Visible);
            Assert.True(bill.GetFieldEditor("FScanPoint", 0).MustInput);
            Assert.True(ctx.OpenList(Down).GetMainBarItem("tbBtnCover").Visible);
        }

        [Fact]
        public void FA1_FundsRequestTakesItsPayOrgAsCoreOrgAndListsTheBanksAccounts()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill("SC_FundsApply");
            Assert.Equal(Seed.CNY, view.Model.GetBaseDataID("FMAINBOOKID"));
            Assert.Equal(Seed.CNY, view.Model.GetBaseDataID("FCURRENCYID"));
            view.UpdateValue("FBankID", 2L);
            Assert.Equal(new long[] { 12, 13 }, Ids(view, "FRecActID"));

            ctx.CurrentOrganizationInfo = new OrganizationInfo { ID = 3 };
            view = ctx.OpenBill("SC_FundsApply");
            Assert.Equal(0, view.Model.GetBaseDataID("FPAYORGID"));
            Assert.Equal(0, view.Model.GetBaseDataID("FMAINBOOKID"));
        }

        [Fact]
        public void FA2_FundsRequestAndFundsDownListsAreRefusedByTheLicence()
        {
            var ctx = NewContext();
            foreach (var formId in new[] { "SC_FundsApply", Down })
            {
                var list = DynamicFormView.Create(ctx, new ListOpenParameter(formId), true);
                Assert.Contains("许可", Assert.Throws<KDException>(() => list.Open()).Message);
            }
            Assert.Contains("许可", Assert.Throws<KDException>(() => DynamicFormView.Create(ctx, new DynamicFormOpenParameter("SC_FundsApply")).Open()).Message);
        }
    }
}
