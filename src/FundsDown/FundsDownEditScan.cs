/*
 * Starts image scanning for the single bill open in the form: clicking the scan button packs
 * fields of the bill held in the model into one scan request for
 * ShareCenterServiceHelper.InvokeStartScan, or shows an error and cancels the click if no scan
 * point is set.
 */
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Workflow.ServiceHelper;
using System;
using System.ComponentModel;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown
{
    /// <summary>
    /// 资金下拨单影像表单插件
    /// </summary>
    [Description("资金下拨单影像表单插件")]
    public class FundsDownEditScan: AbstractBillPlugIn
    {
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            string formId = this.View.BusinessInfo.GetForm().Id;
            // Upper-casing with the invariant culture lets a key like tbBtnCover match here; any
            // other key does nothing.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBBTNCOVER":// 启动扫描
                    ASCImageStartScanInArgs scanInArgs = new ASCImageStartScanInArgs();
                    scanInArgs.InContext.ObjectTypeId = formId;
                    scanInArgs.InContext.ObjectKeyValue = Convert.ToString(this.Model.DataObject["Id"]);
                    var billNo = Convert.ToString(this.Model.DataObject["BILLNO"]);
                    scanInArgs.DynamicData.ObjectBillNo = billNo;
                    // 获取扫描点，格式
                    var scanPoint = this.Model.DataObject["FScanPoint"] as DynamicObject;
                    // A missing scan point, or one whose Number is empty, stops the click before
                    // the service is called, and the error message names the bill number.
                    if (scanPoint == null || string.IsNullOrEmpty(Convert.ToString(scanPoint["Number"])))
                    {
                        this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("{0}未设置扫描点", "0031140000036490", SubSystemType.CorporateFinance), billNo));
                        e.Cancel = true;
                        return;
                    }
                    scanInArgs.DynamicData.Scan = Convert.ToString(scanPoint["Number"]);
                    // With no creator the lookup yields null, which Convert.ToString turns into an
                    // empty user name.
                    scanInArgs.DynamicData.User = Convert.ToString((this.Model.DataObject["FCREATORID"] as DynamicObject)?["Name"]);
                    // FDATE is unboxed as a DateTime, so it must hold a date value.
                    scanInArgs.DynamicData.Date = ((DateTime)this.Model.DataObject["FDATE"]).ToString("yyyy-MM-dd");
                    scanInArgs.DynamicData.Amount = Convert.ToString(this.Model.DataObject["FTOTALAMOUNT"]);
                    var startScanArgs = new ASCImageStartScanEventArgs();
                    startScanArgs.InList.Add(scanInArgs);
                    ShareCenterServiceHelper.InvokeStartScan(this.Context, startScanArgs);
                    break;
            }
        }
    }
}
