/*
 * Describes one table transfer: the table name, its extraction query, whether it has an identity
 * column, and which database the query reads.
 */
namespace CydeRex
{
    public enum DbType
    {
        Sg,
        SgDw
    }

    public class LoadDataSource
    {
        public string DestTable { get; set; }
        public string Sql { get; set; }
        public bool IdentityColumn { get; set; }
        public DbType ExtractDb { get; set; }

        public LoadDataSource(string destTable, bool identityColumn, string sql)
        {
            Sql = sql;
            DestTable = destTable;
            IdentityColumn = identityColumn;
            // The three-argument constructor always reads from Sg, and in FLoad only date_dim
            // passes SgDw.
            ExtractDb = DbType.Sg;
        }

        public LoadDataSource(string destTable, bool identityColumn, string sql, DbType dbType)
        {
            Sql = sql;
            DestTable = destTable;
            IdentityColumn = identityColumn;
            ExtractDb = dbType;
        }
    }
}
