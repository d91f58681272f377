using Kingdee.BOS.Core.DynamicForm;
using Kingdee.K3.FIN.Core;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class BaseRateTests
    {
        [Fact]
        public void CM2_IN1_NewBaseRateTakesTheOrgMainBookCurrency()
        {
            var ctx = TestHost.NewContext();
            var view = ctx.OpenBill("SC_BaseRate");
            Assert.Equal(Seed.CNY, view.Model.GetBaseDataID("FMAINBOOKID"));
            Assert.Equal(Seed.RateType, view.Model.GetBaseDataID("FEXCHANGETYPE"));
            Assert.Equal(Seed.CNY, view.Model.GetBaseDataID("FCURRENCYID"));
            Assert.Equal(1m, view.Model.GetValue("FEXCHANGERATE"));
        }

        [Fact]
        public void CM3_RateFollowsTheCurrency()
        {
            var ctx = TestHost.NewContext();
            var view = ctx.OpenBill("SC_BaseRate");
            view.UpdateValue("FCURRENCYID", Seed.USD);
            Assert.Equal(7.1m, view.Model.GetValue("FEXCHANGERATE"));
        }

        [Fact]
        public void CM4_RateEditableOnlyWhenTheCashierParameterAllows()
        {
            var ctx = TestHost.NewContext();
            Assert.False(ctx.OpenBill("SC_BaseRate").GetControl("FEXCHANGERATE").Enabled);
            ctx.Insert("BOS_SysParameter", new { FCATEGORY = "CN_SystemParameter", FORGID = 1, FACCTBOOKID = 0, FKEY = SystemParaKeyConst.CN_EDITEXCHANGEBYMANUALLY, FVALUE = "true" });
            Assert.True(ctx.OpenBill("SC_BaseRate").GetControl("FEXCHANGERATE").Enabled);
        }
    }
}
