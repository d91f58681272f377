/*
 * Fills the FAmount field of the FFUNDSUPENTRY entry rows with an amount derived from a bank
 * account's balance and its up-type settings whenever the header currency or a row's account
 * changes. DataChanged sends each affected row to DealDataChanged, which asks GetBalance for the
 * balance and passes it to SetAmountByupType. GetBalance uses the bank-enterprise balance service
 * when the account is flagged FIsSupBank and the SC_FIsFromBank system parameter is on, and the
 * cash-management balance service otherwise. A null balance leaves the row as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.ComponentModel;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.FIN.Core.Object.WB;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsUp
{
    /// <summary>
    /// 资金上划单获取余额插件
    /// </summary>
    [System.ComponentModel.Description("资金上划单获取余额插件")]
    public class FundsUpCheckBalanceEdit : AbstractBillPlugIn
    {
        #region 重要方法
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // FCURRENCYID is read without a row index, so changing it recomputes every entry row,
            // while an account change recomputes only row e.Row.
            switch (e.Field.Key)
            {
                case "FCURRENCYID":
                    for (int i = 0; i < this.Model.GetEntryRowCount("FFUNDSUPENTRY"); i++)
                    {
                        DealDataChanged(i);
                    }
                    break;
                case "FOrgAccountID":
                    DealDataChanged(e.Row);
                    break;
            }


        }

        private void DealDataChanged(int row)
        {
            var balance = GetBalance(row);
            //货币或银行信息不完整时，获取不到余额
            if (!balance.HasValue)
            {
                // Returning here keeps whatever FAmount the row already had instead of clearing
                // it.
                return;
            }
            
            SetAmountByupType(this.Model.GetValue("FOrgAccountID", row) as DynamicObject, balance.Value, row);
        }

        #endregion

        #region 工具方法

       
        /// <summary>
        /// 获取银行账户余额
        /// </summary>
        /// <returns></returns>
        private decimal? GetBalance(int row)
        {
            //货币
            var currency = this.Model.GetValue("FCURRENCYID") as DynamicObject;
            //银行账户信息
            var entryOrgAct = this.Model.GetValue("FOrgAccountID", row) as DynamicObject;
            // The balance depends on both the currency and the account, so either one missing
            // yields null and the row is skipped.
            if (entryOrgAct == null || currency == null)
            {
                return null;
            }
            var currencyId = Convert.ToInt64(currency["Id"]);
            var orgId = this.Model.GetBaseDataID("FOrgId", row);
            var entryOrgActId = Convert.ToInt64(entryOrgAct["Id"]);
            var entryOrgActNo = Convert.ToString(entryOrgAct["Number"]);
            // Both the account flag and the system parameter must be true for the bank-enterprise
            // path; otherwise the else branch queries the cash-management balance.
            if (Convert.ToBoolean(entryOrgAct["FIsSupBank"])&&GetSCSystemParameter())//是否有银企账户
            {
                var queryParam = new QueryBuilderParemeter()
                {
                    FormId = "BD_Currency",
                    SelectItems = SelectorItemInfo.CreateItems("FCode"),
                    FilterClauseWihtKey = String.Format("FCURRENCYID={0}", currencyId)
                };
                // QueryBalanceForBankAcct takes a map from currency code to account numbers, so
                // the currency's FCode is looked up from its id first.
                var currencys = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParam);
                var currencyNoWithBankAccounts = new Dictionary<string, List<string>>();
                currencyNoWithBankAccounts.Add(Convert.ToString(currencys[0]["FCode"]),new List<string>(){entryOrgActNo});
                
                var result = WBOpenServiceHelper.QueryBalanceForBankAcct(Context, currencyNoWithBankAccounts);
                if (result != null && result.Count > 0)
                {
                    // The service may return several accounts, so only entries whose AccNo matches
                    // this account number are kept.
                    return DealBalance(result.Where(f => f.AccNo == entryOrgActNo).Select(item => Convert.ToDecimal(item.CurrentBalance)));
                }
            }
            else
            {
                // Rows are matched on both currency id and account id, so a balance held in
                // another currency is ignored.
                var accountBalances = CNOpenServiceHelper.GetBankAccountBalance(Context, orgId, entryOrgActId);
                if (accountBalances != null && accountBalances.Count > 0)
                {
                    return
                        DealBalance(accountBalances.Where(dy => Convert.ToInt64(dy["FCurrencyID"]) == currencyId&&Convert.ToInt64(dy["FBankAcntID"])==entryOrgActId).Select(dy => Convert.ToDecimal(dy["FAmount"])));
                }
                // An empty cash-management result gives 0 rather than null, so SetAmountByupType
                // still runs and may zero the amount and warn.
                return 0m;
            }
            // Reached only when the bank-enterprise query returns nothing, which leaves the row
            // unchanged.
            return null;
        }

        /// <summary>
        /// 判断是否启用银企联集成参数
        /// </summary>
        /// <returns></returns>
        private bool GetSCSystemParameter()
        {
            var paramterValue = Kingdee.BOS.ServiceHelper.SystemParameterServiceHelper.GetParamter(Context, 0, 0, "SC_SystemParameter", SystemParaKeyConst.SC_FIsFromBank, 0L);
            return Convert.ToBoolean(paramterValue);
        }

        /// <summary>
        /// 处理余额
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        private decimal? DealBalance(IEnumerable<decimal> items)
        {
            // With several matches only the first is used. With no match the result is null, not
            // 0.
            if (items != null && items.ToArray().Length > 0)
            {
                return items.FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// 根据上划方式设置最终上划金额
        /// </summary>
        /// <param name="bankAcct"></param>
        /// <param name="amount"></param>
        /// <param name="row"></param>
        private void SetAmountByupType(DynamicObject bankAcct, decimal amount, int row)
        {
            // Accounts without IsFundUp set keep their current FAmount. The same happens for any
            // UpType other than 1, 2 or 3.
            if (!Convert.ToBoolean(bankAcct["IsFundUp"]))
            {
                return;
            }
            var upType = bankAcct["UpType"].ToString();
            var minUpAmount = Convert.ToDecimal(bankAcct["MinUpAmount"]);
            switch (upType)
            {
                // Type 1 transfers the whole balance if it reaches the minimum. For example, a
                // balance of 5000 with a minimum of 1000 sets 5000, and a balance of 800 sets 0
                // and warns.
                case "1":
                    if (amount >= minUpAmount)
                    {
                        this.Model.SetValue("FAmount", amount, row);
                    }
                    else
                    {
                        this.Model.SetValue("FAmount", 0, row);
                        this.View.ShowWarnningMessage(ResManager.LoadKDString(string.Format(ResManager.LoadKDString("单位账号 [{0}] 的最新余额小于最小上划金额，本次不上划。", "003193000012289", SubSystemType.FI),
                                bankAcct["NAME"]),
                            "", SubSystemType.FI));
                    }
                    break;
                // Type 2 transfers the fixed UpAmount when the balance covers it. For example, a
                // balance of 5000 with an UpAmount of 3000 sets 3000, and a balance of 2000 sets 0
                // and warns.
                case "2":
                    var upAmount = Convert.ToDecimal(bankAcct["UpAmount"]);
                    if (amount >= upAmount)
                    {
                        this.Model.SetValue("FAmount", upAmount, row);
                        return;
                    }
                    this.Model.SetValue("FAmount", 0, row);
                    this.View.ShowWarnningMessage(ResManager.LoadKDString(string.Format(ResManager.LoadKDString("单位账号 [{0}] 的最新余额小于上划定额，本次不上划。", "003193000012290", SubSystemType.FI),
                            bankAcct["NAME"]),
                        "", SubSystemType.FI));
                    break;
                // Type 3 keeps BaseAmount in the account and transfers the rest if that reaches
                // the minimum. For example, a balance of 5000 with a base of 1000 and a minimum of
                // 500 sets 4000, while a balance of 1200 leaves 200, which sets 0 and warns.
                case "3":
                    var baseAmount = Convert.ToDecimal(bankAcct["BaseAmount"]);
                    if (amount - baseAmount >= minUpAmount)
                    {
                        this.Model.SetValue("FAmount", amount - baseAmount, row);
                    }
                    else
                    {
                        this.Model.SetValue("FAmount", 0, row);
                        this.View.ShowWarnningMessage(ResManager.LoadKDString(string.Format(ResManager.LoadKDString("单位账号 [{0}] 的留底后金额小于最小上划金额，本次不上划。", "003193000012291", SubSystemType.FI),
                                bankAcct["NAME"]),
                            "", SubSystemType.FI));
                    }
                    break;
            }
        }

        #endregion





    }
}
