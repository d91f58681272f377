/*
 * Tests the interest object, inner interest bill, interest report filter, inner account opening
 * and SC system parameter forms on the test host. Each test builds its own context, seeds rows,
 * opens a form, and checks enabled states, derived values, look-up rows, messages or filter
 * settings. The interest filter test first saves objects through their own form, so the filter's
 * look-up can be checked against keys the form assigned.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Core;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class InterestParamsTests
    {
        [Fact]
        public void IN2_NewInterestObjectEndsTheDayBeforeItsDate()
        {
            var view = TestHost.NewContext().OpenBill("SC_InterestObject");
            // A new object's last end date is the day before today, and its initial factor stays
            // editable.
            Assert.Equal(DateTime.Today.AddDays(-1), view.Model.GetValue("FLastEndDate"));
            Assert.True(view.GetControl("FInitFactor").Enabled);
        }

        [Fact]
        public void IN2_ReferencedInterestObjectIsLocked()
        {
            var ctx = TestHost.NewContext();
            ctx.Insert("SC_InterestObject", new { FID = 5, FNumber = "JX01", FName = "计息对象1", FStartPoint = 1 });
            // A data-reference row from the inner interest form marks object 5 as used, which
            // locks its date, currency, initial factor and object fields.
            ctx.Insert("BOS_DataRef", new { FFORMID = "SC_InterestObject", FDATAID = 5, FREFFORMID = "SC_InnerInterest" });
            var view = ctx.OpenBill("SC_InterestObject", 5L, OperationStatus.EDIT);
            Assert.False(view.GetControl("FDate").Enabled);
            Assert.False(view.GetControl("FCURRENCYID").Enabled);
            Assert.False(view.GetControl("FInitFactor").Enabled);
            Assert.False(view.GetControl("FObjectID").Enabled);
        }

        [Fact]
        public void IN2_StartPointTakesOnlyPowersOfTenAndRoundsTheInitialFactorDown()
        {
            var view = TestHost.NewContext().OpenBill("SC_InterestObject");
            // Only powers of ten are accepted: 30 and 5 are refused.
            Assert.False(view.UpdateValue("FStartPoint", 30m));
            Assert.False(view.UpdateValue("FStartPoint", 5m));
            Assert.True(view.UpdateValue("FInitFactor", 1234m));
            // With a start point of 100, 1234 becomes 1200, and 1299 below also gives 1200, so the
            // factor is rounded down, not to nearest.
            Assert.True(view.UpdateValue("FStartPoint", 100m));
            Assert.Equal(1200m, view.Model.GetValue("FInitFactor"));
            view.UpdateValue("FInitFactor", 1299m);
            Assert.Equal(1200m, view.Model.GetValue("FInitFactor"));
        }

        [Fact]
        public void IN3_InterestBillDescribesObjectAndPeriod()
        {
            var ctx = TestHost.NewContext();
            ctx.Insert("SC_InterestObject", new { FID = 5, FNumber = "JX01", FName = "计息对象1" });
            ctx.Insert("SC_InnerInterest", new { FID = 9, FBillNo = "NBLX001", FObjectID = 5, FInterestExtent = "2026-01-01至2026-03-31" });
            var view = ctx.OpenBill("SC_InnerInterest", 9L, OperationStatus.EDIT);
            // The description wraps the object's name in spaces inside the brackets; with no
            // object and no extent, the new bill keeps the same text with both parts empty.
            Assert.Equal("计息对象[ 计息对象1 ]在[2026-01-01至2026-03-31]期间的利息", view.Model.GetValue("FDescription"));
            Assert.Equal("计息对象[  ]在[]期间的利息", ctx.OpenBill("SC_InnerInterest").Model.GetValue("FDescription")); // no object yet
        }

        [Fact]
        public void IN4_InterestFilterListsCurrenciesAndChecksItsDates()
        {
            var ctx = TestHost.NewContext();
            // Currency 8 is seeded with status "B" and stays out of the combo, while 1 and 7 are
            // updated below to status "C" and appear.
            ctx.Insert("BD_Currency", new { FCURRENCYID = 8, FNumber = "PRE008", FName = "欧元", FDOCUMENTSTATUS = "B", FFORBIDSTATUS = "A", FLocaleid = 2052 });
            object made = null; // interest objects of pay orgs 1 and 2, made in their form
            // One object is saved per pay org; made keeps the last key (org 2), the only object
            // listed once the pay org filter is 2.
            foreach (var org in new[] { 1L, 2L })
            {
                var obj = ctx.OpenBill("SC_InterestObject");
                obj.UpdateValue("FPAYORGID", org);
                Assert.True(obj.InvokeOperation("Save"));
                made = obj.Model.GetPKValue();
            }
            DBServiceHelper.Execute(ctx, "UPDATE BD_Currency SET FDOCUMENTSTATUS = 'C', FFORBIDSTATUS = 'A', FLocaleid = 2052 WHERE FCURRENCYID IN (1, 7)");
            var view = ctx.OpenBill("SC_InterestRptFilter");
            var combo = (ComboFieldEditor)view.GetControl("FCurrencyID");
            Assert.Equal(new[] { "1", "7" }, combo.Items.Select(i => i.Value).OrderBy(v => v).ToArray());

            view.UpdateValue("FPayRecOrgID", new object[] { 2L });
            Assert.Equal(new[] { made }, view.F7("FInterestObjID").Select(r => r["FID"]).ToArray());

            view.Model.SetValue("FStartDate", new DateTime(2026, 3, 1));
            view.Model.SetValue("FEndDate", new DateTime(2026, 2, 1));
            // A start date after the end date makes OK fail with the date message.
            Assert.False(view.ClickButton("FBTNOK"));
            Assert.Equal("起始日期不能大于结束日期！", view.LastMessage());

            view.Model.SetValue("FEndDate", new DateTime(2026, 3, 31));
            // Comma-separated currency IDs are turned into their names joined by a comma, and OK
            // also sets the extent column width and the two summary rows.
            view.Model.SetValue("FCurrencyID", "1,7");
            view.Model.SetValue("FIsShowPayRec", true);
            Assert.True(view.ClickButton("FBTNOK"));
            Assert.Equal("人民币,美元", view.Model.GetValue("FCurrencyName"));
            var settings = (ICommonFilterModelService)view.Model;
            Assert.Equal(150, settings.ColumnObject.GetField("FInterestExtent").ColWidth);
            Assert.Equal(new[] { "FFundsOrgID", "FPayRecOrgID" }, settings.SummaryObject.SummaryRows);
        }

        [Fact]
        public void IN4_FundsOrgLookUpKeepsPermittedOrgs()
        {
            var ctx = TestHost.NewContext();
            // The permission row limits the funds org look-up to org 2, so org 1 ("100") is
            // refused.
            ctx.Insert("BOS_Permission", new { FUSERID = ctx.UserId, FFORMID = "SC_InterestRptFilter", FPERMITEM = "6e44119a58cb4a8e86f6c385e14a17ad", FORGID = 2 });
            var view = ctx.OpenBill("SC_InterestRptFilter");
            Assert.False(view.SetItemValueByNumber("FFundsOrgID", "100"));
            Assert.True(view.SetItemValueByNumber("FFundsOrgID", "200"));
            Assert.Equal(new object[] { 2L }, view.F7("FFundsOrgID").Select(r => r["FOrgID"]).ToArray());
        }

        [Fact]
        public void IN5_InnerAccountOpeningFollowsThePayOrg()
        {
            var ctx = TestHost.NewContext();
            // The EndInitial flag on org 2 makes it the only pay org offered, while the funds org
            // look-up and the row's unit stay on org 1.
            ctx.Insert("BOS_SysParameter", new { FCATEGORY = "CN", FORGID = 2, FACCTBOOKID = 0, FKEY = "EndInitial", FVALUE = "1" });
            ctx.Insert("CN_CloseAcct", new { FORGID = 1, FCLOSEDATE = "2026-01-31" });
            var view = ctx.OpenBill("SC_InnerAcctInit");
            Assert.Equal(new DateTime(2025, 12, 31), view.Model.GetValue("FDate"));
            Assert.Equal(1L, view.Model.GetBaseDataID("FOrgId", 0));
            Assert.Equal(new object[] { 2L }, view.F7("FPAYORGID").Select(r => r["FOrgID"]).ToArray());
            Assert.Equal(new object[] { 1L }, view.F7("FFundsOrgID").Select(r => r["FOrgID"]).ToArray());

            view.Model.SetValue("FORGINNERACTID", 3L, 0);
            view.InvokeOperation("NewEntry", "FINNERACTINITENTITY");
            // A new row picking USD takes rate 7.1 and the unit 1 of the first row.
            view.UpdateValue("FCURRENCYID", Seed.USD, 1);
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE", 1));
            Assert.Equal(1L, view.Model.GetBaseDataID("FOrgId", 1));
        }

        [Fact]
        public void IN5_ChangingThePayOrgClearsInnerAccountsAndMovesTheDate()
        {
            var ctx = TestHost.NewContext();
            ctx.Insert("CN_INNERACCOUNT", new { FID = 3, FNumber = "NB01", FName = "内部账户1" });
            // Changing the pay org clears the rows' inner accounts and moves the form date to the
            // day before org 2's parameter value.
            DBServiceHelper.Execute(ctx, "UPDATE BOS_SysParameter SET FVALUE = '2026-03-01' WHERE FORGID = 2");
            var view = ctx.OpenBill("SC_InnerAcctInit");
            view.Model.SetValue("FORGINNERACTID", 3L, 0);
            view.UpdateValue("FPAYORGID", 2L);
            Assert.Null(view.Model.GetValue("FORGINNERACTID", 0));
            Assert.Equal(new DateTime(2026, 2, 28), view.Model.GetValue("FDate"));
        }

        [Fact]
        public void IN6_ParametersOfAnOrgLockTheParentFrame()
        {
            var ctx = TestHost.NewContext();
            // A nonzero org locks the parent's save and report items and this form's panel, while
            // org 0 leaves them enabled; the parent's org field is disabled in both cases.
            foreach (var orgId in new[] { 1L, 0L })
            {
                var parent = DynamicFormView.Create(ctx, new DynamicFormOpenParameter("BOS_SystemParameter")).Load();
                var open = new DynamicFormOpenParameter("SC_SystemParameter");
                open.SetCustomParameter("OrgId", orgId);
                var view = DynamicFormView.Create(ctx, open);
                view.ParentFormView = parent;
                view.Load();
                Assert.Equal(orgId == 0, parent.GetMainBarItem("tbSave").Enabled);
                Assert.Equal(orgId == 0, parent.GetMainBarItem("tbReport").Enabled);
                Assert.Equal(orgId == 0, view.GetControl("FPanel").Enabled);
                Assert.False(parent.GetControl("FOrgId").Enabled);
            }
        }

        [Fact]
        public void IN7_InterestBillAndInnerAccountOpeningListsAreLicensed()
        {
            var ctx = TestHost.NewContext();
            foreach (var formId in new[] { "SC_InnerInterest", "SC_InnerAcctInit" })
            {
                // For both forms, a list view created with the extra true flag throws KDException
                // on Open.
                var list = DynamicFormView.Create(ctx, new ListOpenParameter(formId), true);
                Assert.Throws<KDException>(() => list.Open());
            }
        }
    }
}
