using System.Data.SqlClient;

namespace CydeRex
{
    public enum ConnectionType
    {
        CydeRex,
        CydeRexSqlAccount
    }
}

namespace CydeRex.Shared.Biz
{
    internal static class Utils
    {
        /// <summary>
        /// Both connection types open on the application database.
        /// </summary>
        public static SqlConnection NewConnection(ConnectionType type)
        {
            return new SqlConnection(App.Instance.Connection.AppConnectString);
        }
    }
}
