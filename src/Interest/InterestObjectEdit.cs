/*
 * Form plug-in for the interest object bill that limits the start point to 1 or powers of ten and
 * keeps the initial factor rounded down to a multiple of it. The rounding runs both when the
 * factor is typed and when the start point changes. After data binding, a new record gets a last
 * end date one day before its date, and a record already referenced elsewhere has its key fields
 * locked.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Base.Object;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Interest
{

    [Description("计息对象表单插件")]
    public class InterestObjectEdit : ScBillEditBase
    {
        public override void AfterBindData(System.EventArgs e)
        {
            base.AfterBindData(e);

            // Only new records get this default, so a date of the 10th gives a last end date of
            // the 9th.
            if (this.View.OpenParameter.Status == Kingdee.BOS.Core.Metadata.OperationStatus.ADDNEW)
            {
                System.DateTime date = System.Convert.ToDateTime(this.Model.GetValue("FDate"));
                this.Model.SetValue("FLastEndDate", date.AddDays(-1));
            }
            SetEnableField();
        }
        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            base.BeforeUpdateValue(e);
            switch (e.Key)
            {
                case "FStartPoint":

                    // A start point of exactly 1 skips the power-of-ten check.
                    if (e.Value.ToString() == "1")
                    {
                        return;
                    }
                    else
                    {
                        // Any other value goes through isTen, which cancels the update unless the
                        // value is 10, 100, 1000 and so on.
                        isTen(System.Convert.ToDecimal(e.Value),e);
                        break;
                    }
                case "FInitFactor":
                    decimal startPoint = System.Convert.ToDecimal(this.Model.DataObject["FStartPoint"]);
                    // Rounds down to a multiple of the current start point: with start point 100,
                    // a typed 250 becomes floor(2.5) * 100 = 200.
                    e.Value = System.Math.Floor(System.Convert.ToDecimal(e.Value) / startPoint) * startPoint;
                    break;
            }
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            switch (e.Field.Key)
            {
                
                case "FStartPoint":
                    // A new start point re-rounds the stored factor the same way: a factor of 250
                    // stays 250 with start point 10 and becomes 0 with 1000.
                    decimal initFactor = System.Convert.ToDecimal(this.Model.DataObject["FInitFactor"]);
                    decimal startPoint = System.Convert.ToDecimal( e.NewValue);
                    this.Model.BeginIniti();
                    this.Model.SetValue("FInitFactor", System.Math.Floor(initFactor / startPoint) * startPoint);
                    this.Model.EndIniti();
                    // The control is refreshed explicitly because the value was set inside the
                    // BeginIniti/EndIniti block.
                    this.View.UpdateView("FInitFactor");
                    break;
            }
        }

        /// <summary>
        /// Divides by ten repeatedly: 1000 → 100 → 10 → 1 passes, 150 → 15 → 1.5 cancels, and 50 →
        /// 5 cancels.
        /// </summary>
        private void isTen(decimal value, BeforeUpdateValueEventArgs e)
        {
            decimal i = value / 10;
            if (i >= 10)
                isTen(i, e);
            else if (i != 1)
                e.Cancel = true;
        }
        private bool IsRefByOtherBill(long interestObjId)
        {
            BaseDataRefResult[] result = BaseDataServiceHelper.GetBaseDataRefInfo(this.Context, "SC_InterestObject", new object[] { interestObjId }, typeof(long), null);
           // Any reference result at all counts as being referenced.
           return  result.Count() > 0;
        }
        private void SetEnableField()
        {
            long interestObjId = System.Convert.ToInt64(this.Model.DataObject["Id"]);
            // Once referenced, date, currency, initial factor and object are disabled;
            // unreferenced records keep their current enabled state.
            if (IsRefByOtherBill(interestObjId))
            {
                this.View.GetControl("FDate").Enabled = false;
                this.View.GetControl("FCURRENCYID").Enabled = false;
                this.View.GetControl("FInitFactor").Enabled = false;
                this.View.GetControl("FObjectID").Enabled = false;
            }
        }
    }
}
