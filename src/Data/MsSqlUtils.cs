/*
 * Each method runs one ALTER TABLE over every user table through sp_MSforeachtable, which puts
 * each table's name where the ? stands. The disable calls and the enable calls undo each other,
 * and state holds between them only on the database, not in this class.
 */
using Dapper;
using System.Data.SqlClient;

namespace CydeRex.Data
{
    /// <summary>
    /// Switches triggers and constraints of every user table of the connection's database.
    /// </summary>
    internal static class MsSqlUtils
    {
        public static void DisableTriggers(SqlConnection conn)
        {
            conn.Execute("EXEC sp_MSforeachtable 'ALTER TABLE ? DISABLE TRIGGER ALL'");
        }

        public static void DisableConstraints(SqlConnection conn)
        {
            conn.Execute("EXEC sp_MSforeachtable 'ALTER TABLE ? NOCHECK CONSTRAINT ALL'");
        }

        public static void EnableTriggers(SqlConnection conn)
        {
            conn.Execute("EXEC sp_MSforeachtable 'ALTER TABLE ? ENABLE TRIGGER ALL'");
        }

        public static void EnableConstraints(SqlConnection conn)
        {
            // WITH CHECK re-validates rows already in the tables, so a row loaded while
            // constraints were off that breaks one makes this statement fail.
            conn.Execute("EXEC sp_MSforeachtable 'ALTER TABLE ? WITH CHECK CHECK CONSTRAINT ALL'");
        }
    }
}
