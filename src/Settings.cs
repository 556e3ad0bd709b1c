/*
 * Reads the site's store type, store number and connection strings from the app's configuration
 * file on every property access, with no caching. The store values are parsed as they are read.
 */
using System;
using System.Configuration;

namespace CydeRex
{
    public enum StoreType
    {
        HeadQuarters,
        Store
    }

    /// <summary>
    /// This site's settings, from App.config's appSettings.
    /// </summary>
    internal static class Settings
    {
        internal static class Licensing
        {
            /// <summary>
            /// Enum.Parse is case-sensitive here and throws when the key is missing or names no
            /// StoreType member.
            /// </summary>
            public static StoreType StoreType => Enum.Parse<StoreType>(ConfigurationManager.AppSettings["StoreType"]);
        }

        internal static class Shared
        {
            public static int StoreNumber => int.Parse(ConfigurationManager.AppSettings["StoreNumber"]);
        }
    }

    /// <summary>
    /// The connection strings of App.config.
    /// </summary>
    internal class App
    {
        public static App Instance { get; } = new App();

        public AppConnection Connection { get; } = new AppConnection();
    }

    internal class AppConnection
    {
        /// <summary>
        /// A missing App entry makes the indexer return null, so reading this property throws a
        /// NullReferenceException.
        /// </summary>
        public string AppConnectString => ConfigurationManager.ConnectionStrings["App"].ConnectionString;

        public string DwConnectString => ConfigurationManager.ConnectionStrings["Dw"].ConnectionString;
    }
}
