/*
 * Manages the imaging toolbar on the credit bill list. After each data bind and each view-state
 * update, it reads the FUseImageSystem parameter and hides the view-image, cover-scan and
 * cover-preview buttons when the value is missing or reads as false. For the cover-scan button, it
 * queries each selected bill's id, number, scan point, creator name, date and loan amount. It then
 * builds one scan request per bill and sends the whole batch to the share center in one call. A
 * single bill without a scan point cancels the click, and nothing is sent.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.Credit
{
    /// <summary>
    /// 信贷单影像列表插件
    /// </summary>
    [Description("信贷单影像列表插件")]
    public class CreditListScan : AbstractListPlugIn
    {
        /// <summary>
        /// Both this and AfterUpdateViewState call HideScanControl, so the buttons are hidden again
        /// whenever the list rebinds or refreshes its button state.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            HideScanControl();
        }

        public override void AfterUpdateViewState(EventArgs e)
        {
            base.AfterUpdateViewState(e);
            HideScanControl();
        }

        private void HideScanControl()
        {
            // The value is compared as text, ignoring case, with false.ToString(), so "False" or
            // "false" hides the buttons. Any other non-null value, such as "True", leaves their
            // visibility unchanged.
            object usedImgSystem = SystemParameterServiceHelper.GetParamter(this.Context, 0L, 0L, "ASC_SysParameter", "FUseImageSystem", 0L);
            //01是否启用影像系统
            if (usedImgSystem == null || StringUtils.EqualsIgnoreCase(usedImgSystem.ToString(), (false).ToString()))
            {
                //02始终隐藏影像工具栏 ：影像,补扫,补扫预览
                this.View.GetMainBarItem("tbViewImage").Visible = false;
                this.View.GetMainBarItem("tbBtnCover").Visible = false;
                this.View.GetMainBarItem("tbBtnCoverView").Visible = false;
            }
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);

            // Selected keys are collected for every bar click, before the key is examined, so each
            // primary key must convert to Int64. For example, "1001" becomes 1001.
            List<long> selectIds = new List<long>();
            ListSelectedRowCollection selectRows = ((IListView)this.View).SelectedRowsInfo;//获取选择的行

            var formId = this.View.Model.OpenParameter.FormId;
            if (selectRows != null && selectRows.Count() > 0)
            {
                foreach (var item in selectRows)
                {
                    selectIds.Add(Convert.ToInt64(item.PrimaryKeyValue));
                }
            }
            // Only TBBTNCOVER is handled; every other key returns with no effect.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                //上传影像
                case "TBBTNCOVER":
                    {
                        if (selectIds.Count == 0)
                        {
                            this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择需要扫描的单据！", "0031140000036491", SubSystemType.FIN));
                            return;
                        }
                        QueryBuilderParemeter paramter = new QueryBuilderParemeter();
                        paramter.FormId = formId;
                        paramter.SelectItems = Kingdee.BOS.Core.Metadata.SelectorItemInfo.CreateItems("FID,FBILLNO,FScanPoint.FNumber,FCreatorId.FName,FDATE,FLOANAMOUNT");
                        // The ids are joined into an IN list; for example, ids 5 and 8 give "FID
                        // in (5,8)". A selected id that the query does not return produces no scan
                        // request.
                        paramter.FilterClauseWihtKey = string.Format("FID in ({0})", string.Join(",", selectIds));

                        DynamicObjectCollection bills = QueryServiceHelper.GetDynamicObjectCollection(this.Context, paramter);
                        var args = new ASCImageStartScanEventArgs();
                        foreach (var bill in bills)
                        {
                            var scanArgs = new ASCImageStartScanInArgs();
                            scanArgs.InContext.ObjectTypeId = formId;
                            scanArgs.InContext.ObjectKeyValue = Convert.ToString(bill["FId"]);
                            string billNo = Convert.ToString(bill["FBILLNO"]);

                            scanArgs.DynamicData.ObjectBillNo = billNo;
                            // Reference sub-fields come back with an underscore in place of the
                            // dot. FScanPoint.FNumber is read as FScanPoint_FNumber and
                            // FCreatorId.FName as FCreatorId_FName.
                            string scanPoint = Convert.ToString(bill["FScanPoint_FNumber"]);

                            // The check sits inside the loop. A missing scan point on any bill
                            // cancels the click and returns before InvokeStartScan, discarding
                            // requests already built for earlier bills.
                            if (string.IsNullOrEmpty(scanPoint))
                            {
                                this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("{0}未设置扫描点", "0031140000036490", SubSystemType.FIN), billNo));
                                e.Cancel = true;
                                return;
                            }
                            scanArgs.DynamicData.Scan = scanPoint;
                            scanArgs.DynamicData.User = Convert.ToString(bill["FCreatorId_FName"]);
                            // FDATE is cast directly rather than converted, so it must hold a
                            // DateTime. It is sent as text in yyyy-MM-dd form.
                            scanArgs.DynamicData.Date = ((DateTime)bill["FDATE"]).ToString("yyyy-MM-dd");
                            scanArgs.DynamicData.Amount = Convert.ToString(bill["FLOANAMOUNT"]);
                            args.InList.Add(scanArgs);
                        }
                        // One call carries every request built in the loop.
                        ShareCenterServiceHelper.InvokeStartScan(this.Context, args);
                    }
                    break;

                default:
                    return;
            }
        }
    }
}
