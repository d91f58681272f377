/*
 * Starts an imaging scan for a credit bill when the cover toolbar button is clicked. It fills one
 * scan request with the form id, bill key, bill number, scan-point number, creator name, date and
 * loan amount, then hands it to ShareCenterServiceHelper.InvokeStartScan. A bill without a
 * scan-point number gets an error and the click is cancelled.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.FIN.SC.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Credit
{
    [Description("信贷单影像表单插件插件")]
    public class CreditEditScan : AbstractBillPlugIn
    {
        /// <summary>
        /// 影像上传前
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            string formNumber = this.View.BusinessInfo.GetForm().Id;
            // Keys are upper-cased invariantly; only TBBTNCOVER is handled, and every other key
            // passes through after the base handling.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBBTNCOVER":
                    {
                        var scanArgs = new ASCImageStartScanInArgs();
                        scanArgs.InContext.ObjectTypeId = formNumber;
                        scanArgs.InContext.ObjectKeyValue = Convert.ToString(Model.DataObject["Id"]);
                        var creditNo = Convert.ToString(Model.DataObject["BILLNO"]);
                        scanArgs.DynamicData.ObjectBillNo = creditNo;
                        var scanPoint = Model.DataObject["FScanPoint"] as DynamicObject;
                        // A missing scan point, or one with an empty Number, cancels the click
                        // before any scan starts, and the error names the bill number.
                        if (scanPoint == null || string.IsNullOrEmpty(Convert.ToString(scanPoint["Number"])))
                        {
                            this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("{0}未设置扫描点", "0031140000036490", SubSystemType.FI), creditNo));
                            e.Cancel = true;
                            return;
                        }
                        scanArgs.DynamicData.Scan = Convert.ToString(scanPoint["Number"]);
                        // The creator name tolerates a missing creator through the
                        // null-conditional access, while FDATE is cast directly and formatted as
                        // yyyy-MM-dd.
                        scanArgs.DynamicData.User = Convert.ToString((Model.DataObject["FCREATORID"] as DynamicObject)?["Name"]);
                        scanArgs.DynamicData.Date = ((DateTime)Model.DataObject["FDATE"]).ToString("yyyy-MM-dd");
                        scanArgs.DynamicData.Amount = Convert.ToString(Model.DataObject["FLOANAMOUNT"]);

                        // SRC构造参数，发起扫描
                        var eScanStart = new ASCImageStartScanEventArgs();
                        // The event carries a list of requests, but only this bill's single
                        // request is added, so each click starts one scan.
                        eScanStart.InList.Add(scanArgs);
                        ShareCenterServiceHelper.InvokeStartScan(Context, eScanStart);
                        break;
                    }
            }
        }
    }
}
