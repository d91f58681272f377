/*
 * Starts image scanning from the funds list for every selected bill in one batch. On the
 * TBBTNCOVER toolbar click, it collects the selected primary keys and queries each bill's number,
 * scan point, creator, date and total amount. It turns each row into one scan request and hands
 * the whole set to the share center in a single call. If no row is selected, it only warns. If any
 * bill lacks a scan point, it reports that bill, cancels the click and sends nothing.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.ShareCenter;
using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Core.DynamicForm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsUp
{
    [Description("资金上拨单影像列表插件")]
    public class FundsUpListScan : AbstractListPlugIn
    {
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Ids are gathered on every toolbar click, before the key is checked, but only the
            // TBBTNCOVER branch uses them.
            List<long> ids = new List<long>();
            var selectedRows = this.View.SelectedRowsInfo;
            var formId = this.View.Model.OpenParameter.FormId;
            if (selectedRows != null && selectedRows.Count() > 0)
            {
                foreach (var row in selectedRows)
                {
                    ids.Add(Convert.ToInt64(row.PrimaryKeyValue));
                }
            }
            // Upper-casing the key lets a button key such as "tbBtnCover" match regardless of
            // case.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBBTNCOVER":
                    {
                        if (ids.Count == 0)
                        {
                            this.View.ShowWarnningMessage(Kingdee.BOS.Resource.ResManager.LoadKDString("请选择需要扫描的单据！", "0031140000036491", Kingdee.BOS.Resource.SubSystemType.BOS));
                            return;
                        }
                        QueryBuilderParemeter parameter = new QueryBuilderParemeter
                        {
                            FormId = formId,
                            SelectItems = SelectorItemInfo.CreateItems("FID,FBILLNO,FScanPoint.FNumber,FCreatorId.FName,FDATE,FTOTALAMOUNT"),
                            FilterClauseWihtKey = string.Format("FID in ({0})", string.Join(",", ids))
                        };
                        DynamicObjectCollection datas = QueryServiceHelper.GetDynamicObjectCollection(this.Context, parameter);
                        ASCImageStartScanEventArgs sessions = new ASCImageStartScanEventArgs();
                        foreach (DynamicObject item in datas)
                        {
                            ASCImageStartScanInArgs arg = new ASCImageStartScanInArgs();
                            arg.InContext.ObjectTypeId = formId;
                            arg.InContext.ObjectKeyValue = Convert.ToString(item["FId"]);
                            string billNo = Convert.ToString(item["FBILLNO"]);
                            arg.DynamicData.ObjectBillNo = billNo;
                            // The query returns the referenced field FScanPoint.FNumber under the
                            // alias FScanPoint_FNumber, so it must be read by that name.
                            string dispatcherNumber = Convert.ToString(item["FScanPoint_FNumber"]);
                            if (string.IsNullOrEmpty(dispatcherNumber))
                            {
                                this.View.ShowErrMessage(string.Format(Kingdee.BOS.Resource.ResManager.LoadKDString("{0}未设置扫描点", "0031140000036490", Kingdee.BOS.Resource.SubSystemType.BOS), billNo));
                                e.Cancel = true;
                                return;
                            }
                            arg.DynamicData.Scan = dispatcherNumber;
                            arg.DynamicData.User = Convert.ToString(item["FCreatorId_FName"]);
                            // The direct cast requires FDATE to hold a DateTime; the value is sent
                            // as a yyyy-MM-dd string.
                            arg.DynamicData.Date = ((DateTime)item["FDATE"]).ToString("yyyy-MM-dd");
                            arg.DynamicData.Amount = Convert.ToString(item["FTOTALAMOUNT"]);
                            sessions.InList.Add(arg);
                        }
                        // All bills go to the share center in one request, so the scan starts with
                        // every selected bill together.
                        ShareCenterServiceHelper.InvokeStartScan(this.Context, sessions);
                        break;
                    }
            }
        }
    }
}
