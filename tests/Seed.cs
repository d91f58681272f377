/*
 * Inserts the rows every test context starts with: orgs 1 and 2, each with a CNY main book, the
 * CNY and USD currencies, one rate type, a USD-to-CNY rate and a cashier start parameter for each
 * org.
 */
using Kingdee.BOS;

namespace Kingdee.K3.FIN.SC.Tests
{
    /// <summary>The shared seed: two orgs with a main book in CNY, cashier started, a USD rate.</summary>
    public static class Seed
    {
        public const long CNY = 1, USD = 7, RateType = 1;

        public static void Common(Context ctx)
        {
            ctx.Insert("ORG_Organizations",
                new { FOrgID = 1, FNumber = "100", FName = "总部", FOrgFunctions = "101,110,111" },
                new { FOrgID = 2, FNumber = "200", FName = "分公司", FOrgFunctions = "101,110" });
            ctx.Insert("BD_Currency",
                new { FCURRENCYID = CNY, FNumber = "PRE001", FName = "人民币", FCode = "CNY", FAMOUNTDIGITS = 2, FROUNDTYPE = 1 },
                new { FCURRENCYID = USD, FNumber = "PRE007", FName = "美元", FCode = "USD", FAMOUNTDIGITS = 2, FROUNDTYPE = 1 });
            // FDIGITS of 6 is the scale the tests expect on the rate fields.
            ctx.Insert("BD_RateType", new { FID = RateType, FNumber = "HLTX01", FName = "固定汇率", FDIGITS = 6 });
            ctx.Insert("BD_AccountBook",
                new { FID = 1, FACCTORGID = 1, FCURRENCYID = CNY, FEXCHANGERATETYPE = RateType, FISMAINBOOK = "1" },
                new { FID = 2, FACCTORGID = 2, FCURRENCYID = CNY, FEXCHANGERATETYPE = RateType, FISMAINBOOK = "1" });
            // This 7.1 rate covers a range wide enough for any bill date unless a narrower row is
            // added, as in RS4.
            ctx.Insert("BD_Rate", new { FCYFORID = USD, FCYTOID = CNY, FRATETYPEID = RateType, FBEGDATE = "2000-01-01", FENDDATE = "2099-12-31", FEXCHANGERATE = 7.1m });
            // Only orgs 1 and 2 get the cashier start parameter, so an org added without it, like
            // org 3 in RS9, is left out of the funds-org look-up.
            ctx.Insert("BOS_SysParameter",
                new { FCATEGORY = "CN", FORGID = 1, FACCTBOOKID = 0, FKEY = "CNStartDate", FVALUE = "2026-01-01" },
                new { FCATEGORY = "CN", FORGID = 2, FACCTBOOKID = 0, FKEY = "CNStartDate", FVALUE = "2026-01-01" });
        }
    }
}
