/*
 * Starts image scanning for the single bill open in the form when the TBBTNCOVER button is
 * clicked. It builds one scan request from the model's data object rather than from a query. The
 * request carries the bill's id, number, scan point number, creator name, date and total amount,
 * and it is sent alone to the share center. A missing scan point shows an error and cancels the
 * click.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.ShareCenter;
using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Core.DynamicForm;
using System;
using System.ComponentModel;
using Kingdee.K3.FIN.Core;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsUp
{
    [Description("资金上划单影像表单插件")]
    public class FundsUpPlugInScan : AbstractBillPlugIn
    {

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // The form id of the business info identifies the object type that the scan is
            // attached to.
            string formId = this.View.BusinessInfo.GetForm().Id;
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBBTNCOVER":
                    {
                        ASCImageStartScanInArgs arg = new ASCImageStartScanInArgs();
                        {
                            arg.InContext.ObjectTypeId = formId;
                            arg.InContext.ObjectKeyValue = Convert.ToString(this.Model.DataObject["Id"]);
                            string billNo = Convert.ToString(this.Model.DataObject["BILLNO"]);
                            arg.DynamicData.ObjectBillNo = billNo;
                            // FScanPoint is a reference field held as a DynamicObject. A missing
                            // reference and an empty Number are treated the same way.
                            var dispatcher = this.Model.DataObject["FScanPoint"] as DynamicObject;
                            if (dispatcher == null || string.IsNullOrEmpty(Convert.ToString(dispatcher["Number"])))
                            {
                                View.ShowErrMessage(string.Format(Kingdee.BOS.Resource.ResManager.LoadKDString("{0}未设置扫描点", "0031140000036490", Kingdee.BOS.Resource.SubSystemType.BOS), billNo));
                                e.Cancel = true;
                                return;
                            }
                            arg.DynamicData.Scan = Convert.ToString(dispatcher["Number"]);
                            // With no creator, the null-conditional yields null, which
                            // Convert.ToString turns into an empty user name instead of throwing.
                            arg.DynamicData.User = Convert.ToString((this.Model.DataObject["FCREATORID"] as DynamicObject)?["Name"]);
                            // The cast requires FDATE to hold a DateTime; the date is sent in
                            // yyyy-MM-dd form.
                            arg.DynamicData.Date = ((DateTime)this.Model.DataObject["FDATE"]).ToString("yyyy-MM-dd");
                            arg.DynamicData.Amount = Convert.ToString(this.Model.DataObject["FTOTALAMOUNT"]);
                        };
                        ASCImageStartScanEventArgs sessions = new ASCImageStartScanEventArgs();
                        // The batch holds exactly one entry, the current bill, sent through the
                        // same start-scan service the list uses.
                        sessions.InList.Add(arg);
                        ShareCenterServiceHelper.InvokeStartScan(this.Context, sessions);
                        break;
                    }
            }

        }
    }
}
