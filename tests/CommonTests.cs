using System;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Xunit;

namespace Kingdee.K3.FIN.SC.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CM1_LicensedFormIsRefusedWhenOpened()
        {
            var ctx = TestHost.NewContext();
            var view = DynamicFormView.Create(ctx, new DynamicFormOpenParameter("SC_FundsUp"));
            var ex = Assert.Throws<KDException>(() => view.Open());
            Assert.Contains("许可", ex.Message);
            Assert.Null(view.Model.DataObject);
        }
    }
}
