/*
 * Decides whether an org's comma-separated functions include the one a bill type needs; no needed
 * function counts as included.
 */
using System.Linq;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsTransfer
{
	public partial class FundsTransferOrgEdit
	{
		/// <summary>
		/// 组织职能（逗号分隔）是否包含单据类型所需的职能；不需要职能时视为包含
		/// </summary>
		protected bool CheckContainsOrgFunsinfo(string requiredFunction, string orgFunctions)
		{
			if (string.IsNullOrWhiteSpace(requiredFunction))
			{
				return true;
			}
			// Entries are trimmed and compared exactly, with case: "101, 102" contains "102". A
			// null list splits to one empty entry, which never matches.
			return (orgFunctions ?? string.Empty).Split(',').Any(f => f.Trim() == requiredFunction);
		}
	}
}
