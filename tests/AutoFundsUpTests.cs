/*
 * Exercises the SC_AutoFundsUp setting form against the rows that NewContext seeds: the defaults
 * and cascades of a new setting, the weekly and monthly schedule that sets FNEXTCYCLEDATE, the run
 * by hand that writes SC_FundsUp bills, the execution-record list and the inner-account look-up.
 * Each test builds its own context, so rows inserted in one never reach another. SavedSetting,
 * Bills and StoredNextDate are the shared steps. They save a setting, read the bills back through
 * the query service, and reopen a setting to read its stored next date.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Core;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class AutoFundsUpTests
    {
        /// <summary>Org 2 is org 1's allocation org (relation 111); inner accounts of org 1 for org 2 (301) and
        /// for org 1 (302, org 1's default); org 2's bank accounts 401 (keeps 1000 back, 8000 on it) and 402 (min 5000, 3000 on it).</summary>
        private static Context NewContext()
        {
            var ctx = TestHost.NewContext();
            ctx.Insert("SEC_User", new { FUserID = 100001, FNumber = "admin", FName = "administrator" });
            // Relation type 111, with org 1 as FORGID and org 2 as FRELATIONORGID, is what makes
            // org 2 the row org that AF1 expects on a new setting.
            ctx.Insert("ORG_BizRelation", new { FBIZRELATIONID = 1, FBRTYPEID = 111 });
            ctx.Insert("t_org_bizrelationEntry", new { FEntryID = 1, FBIZRELATIONID = 1, FSeq = 1, FORGID = 1, FRELATIONORGID = 2, FISDEFAULT = 1 });
            // Only 301 maps to org 2, so AF5 expects the look-up to list it alone and to refuse
            // IA302, which maps to org 1.
            ctx.Insert("CN_INNERACCOUNT",
                new { FID = 301, FNumber = "IA301", FName = "分公司内部户", FORGSETGROUP = "2", FMAPPINGORGID = 2, FCREATEORGID = 1 },
                new { FID = 302, FNumber = "IA302", FName = "总部内部户", FORGSETGROUP = "2", FMAPPINGORGID = 1, FCREATEORGID = 1, FUseOrgId = 1, FISDEFAULTINNERACCT = "1", FDOCUMENTSTATUS = "C", FFORBIDSTATUS = "A" });
            ctx.Insert("CN_BANKACNT",
                new { FID = 401, FNumber = "6222401", FName = "分公司基本户", FISFUNDUP = 1, FUPTYPE = "3", FBASEAMOUNT = 1000m, FMINUPAMOUNT = 100m, FUPAMOUNT = 0m },
                new { FID = 402, FNumber = "6222402", FName = "分公司一般户", FISFUNDUP = 1, FUPTYPE = "1", FBASEAMOUNT = 0m, FMINUPAMOUNT = 5000m, FUPAMOUNT = 0m });
            // Org 2's balances: 401's 8000 less the 1000 it keeps back is the 7000 AF3 expects.
            // 402's 3000 is under its 5000 minimum, so it gives no row.
            ctx.Insert("CN_BankAcntBalance",
                new { FORGID = 2, FBANKACNTID = 401, FCURRENCYID = Seed.CNY, FAMOUNT = 8000m },
                new { FORGID = 2, FBANKACNTID = 402, FCURRENCYID = Seed.CNY, FAMOUNT = 3000m });
            return ctx;
        }

        /// <summary>A saved setting of org 1 with one row per given bank account of org 2 (inner account 301).</summary>
        private static DynamicFormView SavedSetting(Context ctx, params long[] accounts)
        {
            var view = ctx.OpenBill("SC_AutoFundsUp");
            // Row 0 exists on a new bill, so a row is added only from the second account on, and
            // every row gets inner account 301.
            for (int row = 0; row < accounts.Length; row++)
            {
                if (row > 0) view.InvokeOperation("NewEntry", "FEntity");
                view.UpdateValue("FORGINNERACTID", 301L, row);
                view.UpdateValue("FORGACCOUNTID", accounts[row], row);
            }
            // Save must succeed, because the tests read the setting back by its primary key.
            Assert.True(view.InvokeOperation("Save"));
            return view;
        }

        /// <summary>
        /// Reads SC_FundsUp bills through the query service, with the caller's filter as the where
        /// clause; "1 = 1" takes all of them.
        /// </summary>
        private static DynamicObjectCollection Bills(Context ctx, string filter) =>
            QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter
            {
                FormId = "SC_FundsUp",
                SelectItems = SelectorItemInfo.CreateItems("FID,FDate,FFundsOrgID,FScanPoint,FAUTOFUNDSUPID,FCURRENCYID,FTOTALAMOUNT,FOrgId,FOrgInnerActID,FOrgAccountID,FAmount"),
                FilterClauseWihtKey = filter
            });

        /// <summary>
        /// Reopens the saved setting in edit mode, so the date comes from the store and not from
        /// the view the test still holds.
        /// </summary>
        private static DateTime StoredNextDate(Context ctx, object id) =>
            Convert.ToDateTime(ctx.OpenBill("SC_AutoFundsUp", id, OperationStatus.EDIT).Model.GetValue("FNEXTCYCLEDATE"));

        [Fact]
        public void AF1_NewSettingTakesCreatorAllocationOrgAndNextDate()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill("SC_AutoFundsUp");
            // The creator defaults to the context user, seeded as 100001.
            Assert.Equal(100001L, view.Model.GetBaseDataID("FUPCREATORID"));
            // Row 0's org is org 2, taken from the seeded allocation relation; a row added later
            // gets the same.
            Assert.Equal(2L, view.Model.GetBaseDataID("FORGID", 0));
            // The next run date defaults to tomorrow at midnight.
            Assert.Equal(DateTime.Today.AddDays(1), view.Model.GetValue("FNEXTCYCLEDATE"));
            view.InvokeOperation("NewEntry", "FEntity");
            Assert.Equal(2L, view.Model.GetBaseDataID("FORGID", 1));
            // Changing FFundsOrgID afterwards clears the bank account chosen before it.
            view.UpdateValue("FBankActID", 401L);
            Assert.True(view.UpdateValue("FFundsOrgID", 2L));
            Assert.Null(view.Model.GetValue("FBankActID"));
        }

        [Fact]
        public void AF2_WeeklyAndMonthlyScheduleSetTheNextRunTime()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill("SC_AutoFundsUp");
            // 10.5 hours past midnight gives the 10:30 time that the next date must carry.
            view.UpdateValue("FUPTIME", DateTime.Today.AddHours(10.5));
            // Unit 1 is weekly, and choosing it resets FUPDAY to 1.
            view.UpdateValue("FUPUNIT", "1");
            Assert.Equal(1, view.Model.GetValue("FUPDAY"));
            // Day 3 must give a Wednesday, so weekly days count from Monday as 1; AF2's second
            // test agrees with day 5 for a Friday.
            view.UpdateValue("FUPDAY", 3);
            var next = Convert.ToDateTime(view.Model.GetValue("FNEXTCYCLEDATE"));
            Assert.Equal(DayOfWeek.Wednesday, next.DayOfWeek);
            Assert.Equal(new TimeSpan(10, 30, 0), next.TimeOfDay);
            // The next run is the coming Wednesday at 10:30, so it lies within seven days from
            // now.
            Assert.InRange(next, DateTime.Now, DateTime.Now.AddDays(7));

            // Unit 2 is monthly, and day 31 is clamped to the month's last day, e.g. 28 or 29 when
            // the next run falls in February.
            view.UpdateValue("FUPUNIT", "2");
            view.UpdateValue("FUPDAY", 31);
            next = Convert.ToDateTime(view.Model.GetValue("FNEXTCYCLEDATE"));
            Assert.Equal(DateTime.DaysInMonth(next.Year, next.Month), next.Day);
            Assert.InRange(next, DateTime.Now, DateTime.Now.AddDays(31));
        }

        [Fact]
        public void AF2_ChangingTheNextDateFillsDayAndTimeBack()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill("SC_AutoFundsUp");
            view.UpdateValue("FUPUNIT", "1");
            // 3 January 2031 is a Friday, so weekly gives day 5 and copies the time to FUPTIME,
            // while monthly gives day 3.
            var friday = new DateTime(2031, 1, 3, 9, 15, 0);
            view.UpdateValue("FNEXTCYCLEDATE", friday);
            Assert.Equal(5, view.Model.GetValue("FUPDAY"));
            Assert.Equal(friday, view.Model.GetValue("FUPTIME"));

            view.UpdateValue("FUPUNIT", "2");
            view.UpdateValue("FNEXTCYCLEDATE", friday);
            Assert.Equal(3, view.Model.GetValue("FUPDAY"));
        }

        [Fact]
        public void AF3_RunNowSavesAnUpSweepBillByTheAccountsRule()
        {
            var ctx = NewContext();
            var view = SavedSetting(ctx, 401, 402);
            var id = view.Model.GetPKValue();
            // Puts the stored next date in the past, so the last assertion can show that the run
            // by hand did not move it.
            DBServiceHelper.Execute(ctx, "UPDATE SC_AutoFundsUp SET FNEXTCYCLEDATE = '2020-01-01 00:00:00'");

            Assert.True(view.InvokeOperation("RunByHand"));

            // One bill for the setting: today's date, funds org 1, currency CNY, and only 401's
            // row, whose 8000 less 1000 kept back gives 7000. 402, at 3000, is under its 5000
            // minimum and gives no row, so the total equals that single row.
            var rows = Bills(ctx, "FAUTOFUNDSUPID = " + id);
            var row = Assert.Single(rows);
            Assert.Equal(DateTime.Today, Convert.ToDateTime(row["FDate"]));
            Assert.Equal(1L, Convert.ToInt64(row["FFundsOrgID"]));
            Assert.Equal(Seed.CNY, Convert.ToInt64(row["FCURRENCYID"]));
            Assert.Equal(2L, Convert.ToInt64(row["FOrgId"]));
            Assert.Equal(301L, Convert.ToInt64(row["FOrgInnerActID"]));
            Assert.Equal(401L, Convert.ToInt64(row["FOrgAccountID"]));
            Assert.Equal(7000m, Convert.ToDecimal(row["FAmount"]));
            Assert.Equal(7000m, Convert.ToDecimal(row["FTOTALAMOUNT"]));

            Assert.Equal(new DateTime(2020, 1, 1), StoredNextDate(ctx, id)); // a run by hand leaves the setting as it is
        }

        [Fact]
        public void AF3_RunNowForASettingOfAnotherOrgMakesTheBillThatOrgWould()
        {
            var ctx = NewContext();
            // Scan points 61 and 62 are the defaults of orgs 1 and 2, and the bill must take 62,
            // the one of the creating org 2.
            ctx.Insert("ASC_ScanPoint", new { FID = 61, FNumber = "SP61", FORGID = 1, FISDEFAULT = "1" }, new { FID = 62, FNumber = "SP62", FORGID = 2, FISDEFAULT = "1" });
            // Org 1 holds 3000 on 401, so 3000 less the 1000 it keeps back gives the 2000
            // expected.
            ctx.Insert("CN_BankAcntBalance", new { FORGID = 1, FBANKACNTID = 401, FCURRENCYID = Seed.CNY, FAMOUNT = 3000m });
            var view = ctx.OpenBill("SC_AutoFundsUp");
            // The setting is created by org 2, with a row of org 1 and no inner account, which the
            // bill shows as 0.
            view.UpdateValue("FCreateOrgId", 2L);
            view.UpdateValue("FORGID", 1L, 0);
            view.UpdateValue("FORGACCOUNTID", 401L, 0);
            Assert.True(view.InvokeOperation("Save"));

            Assert.True(view.InvokeOperation("RunByHand"));

            var row = Assert.Single(Bills(ctx, "1 = 1"));
            Assert.Equal((2L, 62L), (Convert.ToInt64(row["FFundsOrgID"]), Convert.ToInt64(row["FScanPoint"])));
            Assert.Equal((1L, 0L, 401L), (Convert.ToInt64(row["FOrgId"]), Convert.ToInt64(row["FOrgInnerActID"]), Convert.ToInt64(row["FOrgAccountID"])));
            Assert.Equal(2000m, Convert.ToDecimal(row["FAmount"]));
        }

        [Fact]
        public void AF3_NoBillWhenEveryRowComesToZero()
        {
            var ctx = NewContext();
            // 403 has up type 2 and an up amount of 9000 but holds 8999, and 402 is under its
            // minimum, so the test expects both rows to come to zero.
            ctx.Insert("CN_BANKACNT", new { FID = 403, FNumber = "6222403", FName = "分公司定额户", FISFUNDUP = 1, FUPTYPE = "2", FUPAMOUNT = 9000m });
            ctx.Insert("CN_BankAcntBalance", new { FORGID = 2, FBANKACNTID = 403, FCURRENCYID = Seed.CNY, FAMOUNT = 8999m });
            var view = SavedSetting(ctx, 402, 403);

            // The result is not asserted; only the absence of any bill is checked.
            view.InvokeOperation("RunByHand");

            Assert.Empty(Bills(ctx, "1 = 1"));
        }

        [Fact]
        public void AF4_ExecutionRecordsListTheBillsTheSettingMadeWithinAYear()
        {
            var ctx = NewContext();
            var view = SavedSetting(ctx, 401);
            var id = view.Model.GetPKValue();
            view.InvokeOperation("RunByHand");
            // Two decoy bills: one of this setting but two years old, one of today but of another
            // setting. Neither may appear in the records.
            ctx.Insert("SC_FundsUp",
                new { FID = 900001, FDate = DateTime.Today.AddYears(-2), FAUTOFUNDSUPID = id },
                new { FID = 900002, FDate = DateTime.Today, FAUTOFUNDSUPID = 999 });
            // FID < 900000 leaves the decoy out, so this is the bill the run by hand made.
            var made = Convert.ToInt64(Bills(ctx, "FAUTOFUNDSUPID = " + id + " AND FID < 900000")[0]["FID"]);

            var list = ctx.OpenList("SC_AutoFundsUp");
            list.SelectRows(id);
            // The operation must behave the same from the open setting and from the list with that
            // setting selected.
            foreach (var parent in new[] { view, list })
            {
                parent.InvokeOperation("ImpleMent");
                // Exactly one form is shown, the SC_FundsUp list, and its showing is refused with
                // a licence message. Its filter is therefore checked by opening the list directly.
                var shown = (ListShowParameter)parent.ShownForms.Single().Parameter;
                Assert.Equal("SC_FundsUp", shown.FormId);
                Assert.Contains("许可", parent.ShownForms.Single().RefusedMessage);

                // the list the platform would show, opened behind its licence check with the same filter
                var open = new ListOpenParameter("SC_FundsUp");
                open.ListFilterParameter.Filter = shown.ListFilterParameter.Filter;
                var rows = DynamicFormView.Create(ctx, open, true).Load().ListRows();
                // Only the bill from the run is listed, not the older or the foreign one; Distinct
                // folds repeated rows of one bill into one id.
                Assert.Equal(new[] { made }, rows.Select(r => Convert.ToInt64(r["FID"])).Distinct());
            }
        }

        [Fact]
        public void AF5_InnerAccountLookUpKeepsTheCollectionOrgsAccountsOfTheRowOrg()
        {
            var ctx = NewContext();
            var view = ctx.OpenBill("SC_AutoFundsUp");
            // Row 0's org is 2, so only the inner account mapped to org 2 is listed.
            Assert.Equal(new[] { 301L }, view.F7("FORGINNERACTID", 0).Select(r => Convert.ToInt64(r["FID"])));

            // Entering IA302 by number fails because it maps to org 1, while IA301 is accepted.
            Assert.False(view.SetItemValueByNumber("FORGINNERACTID", "IA302", 0));
            Assert.True(view.SetItemValueByNumber("FORGINNERACTID", "IA301", 0));
            Assert.Equal(301L, view.Model.GetBaseDataID("FORGINNERACTID", 0));
        }
    }
}
