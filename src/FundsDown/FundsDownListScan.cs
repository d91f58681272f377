/*
 * Starts image scanning for the bills selected in a list. When the scan button is clicked, it
 * queries the header fields of every selected bill, turns each row into a scan request and sends
 * them all in one ShareCenterServiceHelper.InvokeStartScan call. The selected IDs are gathered
 * before the button key is checked, so that step runs on every toolbar click.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsDown
{
    /// <summary>
    /// 资金下拨单影像列表插件
    /// </summary>
    [Description("资金下拨单影像列表插件")]
    public class FundsDownListScan:AbstractListPlugIn
    {
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            List<long> billIds = new List<long>();// 保存选中的id
            ListSelectedRowCollection selectedRows = ((IListView)this.View).SelectedRowsInfo;
            string formId = this.View.Model.OpenParameter.FormId;
            // SelectedRowsInfo may be null or empty; either way billIds stays empty, which the
            // scan branch treats as nothing selected.
            if (selectedRows != null && selectedRows.Count() > 0)
            {
                foreach (var selectedRow in selectedRows)
                {
                    billIds.Add(Convert.ToInt64(selectedRow.PrimaryKeyValue));
                }
            }
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBBTNCOVER":// 启动扫描
                    // An empty list stops here with a warning, which also keeps the FID filter
                    // from being built with no IDs.
                    if (billIds.Count == 0)
                    {
                        this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择需要扫描的单据！", "0031140000036491", SubSystemType.CorporateFinance));
                        return;
                    }
                    // The IDs are joined into the filter, so IDs 7 and 9 give FID in (7,9); nested
                    // fields such as FScanPoint.FNumber come back under underscore names like
                    // FScanPoint_FNumber.
                    QueryBuilderParemeter para = new QueryBuilderParemeter()
                    {
                        FormId = formId,
                        SelectItems = SelectorItemInfo.CreateItems("FID,FBILLNO,FScanPoint.FNumber,FCreatorId.FName,FDATE,FTOTALAMOUNT"),
                        FilterClauseWihtKey = string.Format("FID in ({0})", string.Join(",", billIds))
                    };
                    // 取数据
                    DynamicObjectCollection billData = QueryServiceHelper.GetDynamicObjectCollection(this.Context, para);

                    var startScanArgs = new ASCImageStartScanEventArgs();
                    foreach (var bill in billData)
                    {
                        var scanInArgs = new ASCImageStartScanInArgs();
                        scanInArgs.InContext.ObjectTypeId = formId;
                        scanInArgs.InContext.ObjectKeyValue = Convert.ToString(bill["FId"]);
                        var billNo = Convert.ToString(bill["FBILLNO"]);
                        scanInArgs.DynamicData.ObjectBillNo = billNo;
                        // 获取扫描点，格式
                        string scanPoint = Convert.ToString(bill["FScanPoint_FNumber"]);
                        // One bill without a scan point number stops the whole batch: the method
                        // returns before InvokeStartScan is called, so if the second of three
                        // selected bills lacks one, its bill number is reported and none of the
                        // three bills is sent.
                        if (string.IsNullOrEmpty(scanPoint))
                        {
                            this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("{0}未设置扫描点", "0031140000036490", SubSystemType.CorporateFinance), billNo));
                            e.Cancel = true;
                            return;
                        }
                        scanInArgs.DynamicData.Scan = scanPoint;
                        scanInArgs.DynamicData.User = Convert.ToString(bill["FCreatorId_FName"]);
                        // FDATE is unboxed as a DateTime, so it must hold a date value, and it is
                        // sent as yyyy-MM-dd text.
                        scanInArgs.DynamicData.Date = ((DateTime)bill["FDATE"]).ToString("yyyy-MM-dd");
                        scanInArgs.DynamicData.Amount = Convert.ToString(bill["FTOTALAMOUNT"]);
                        startScanArgs.InList.Add(scanInArgs);
                    }
                    // 调用启动扫描方法
                    ShareCenterServiceHelper.InvokeStartScan(this.Context, startScanArgs);
                    break;
            }
        }
    }
}
