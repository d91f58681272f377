/*
 * Holds an entity key with a row index and row count, which default to the first row and one row.
 */
namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsTransfer
{
    internal struct EntityRowInfo
    {
        public string EntityKey;
        public int RowIndex;
        public int RowCount;

        public EntityRowInfo(string key, int rowIndex = 0, int rowCount = 1)
        {
            EntityKey = key;
            RowIndex = rowIndex;
            RowCount = rowCount;
        }
    }
}
