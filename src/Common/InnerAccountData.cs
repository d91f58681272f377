/*
 * Carries one internal account's data for an overdraft check: the currency, organisation and
 * account identity are fixed by the constructor, while the three amounts stay 0 until InitAmount
 * sets them together; only DownAmount can be changed on its own afterwards.
 */
namespace Kingdee.K3.FIN.SC.Common.Core
{
    /// <summary>
    /// 内部账户透支检查数据
    /// </summary>
    public class InnerAccountData
    {
        public InnerAccountData(long currencyId, long orgId, string orgName, long innerAccountId, string innerAccountNumber, int overDraftType)
        {
            CurrencyId = currencyId;
            OrgId = orgId;
            OrgName = orgName;
            InnerAccountId = innerAccountId;
            InnerAccountNumber = innerAccountNumber;
            OverDraftType = overDraftType;
        }

        public long CurrencyId { get; private set; }

        public long OrgId { get; private set; }

        public string OrgName { get; private set; }

        public long InnerAccountId { get; private set; }

        public string InnerAccountNumber { get; private set; }

        /// <summary>
        /// 透支类型
        /// </summary>
        public int OverDraftType { get; private set; }

        /// <summary>
        /// 下拨金额
        /// </summary>
        public decimal DownAmount { get; set; }

        /// <summary>
        /// 透支额度
        /// </summary>
        public decimal OverLimitAmount { get; private set; }

        /// <summary>
        /// 最低余额
        /// </summary>
        public decimal LowBalance { get; private set; }

        /// <summary>
        /// Overwrites all three amounts at once, including any DownAmount that was set directly
        /// before.
        /// </summary>
        public void InitAmount(decimal downAmount, decimal overLimitAmount, decimal lowBalance)
        {
            DownAmount = downAmount;
            OverLimitAmount = overLimitAmount;
            LowBalance = lowBalance;
        }
    }
}
