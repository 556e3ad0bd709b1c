/*
 * Gives each test its own copy of the built program, with a config file edited for the chosen
 * site, and runs it as a child process, collecting everything it prints. Static helpers seed the
 * databases, run SQL, and read table rows and zip entries in one sorted, '¬'-joined form, so tests
 * compare rows and lines directly. Connection strings come from the program's own config, so tests
 * and program use the same databases. Dispose deletes the copy and its exports.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

// The tests share the stand-in database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FLoad.Tests
{
    /// <summary>
    /// A copy of the built program in a folder of its own, with its config file set as a site would set
    /// it, and an ExportPath beside it.
    /// </summary>
    internal sealed class Install : IDisposable
    {
        /// <summary>
        /// The path comes from assembly metadata and is made absolute.
        /// </summary>
        private static readonly string ProgramDir = Metadata("FLoadDir");
        /// <summary>
        /// Loaded once; each constructor edits a copy, so no site's values leak into another test.
        /// </summary>
        private static readonly XDocument Config = XDocument.Load(Path.Combine(ProgramDir, "FLoad.dll.config"));
        public static readonly string AppDb = ConnectionString("App");
        public static readonly string DwDb = ConnectionString("Dw");

        /// <summary>
        /// A new temp folder for each Install, holding bin and export; Dispose removes it.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("fload").FullName;
        public string ExportPath => Path.Combine(root, "export");

        public Install(string storeType = "HeadQuarters", string storeNumber = "2201", string password = null)
        {
            Directory.CreateDirectory(ExportPath);
            // Copies every file, including those in subfolders, keeping its path relative to
            // ProgramDir.
            foreach (string file in Directory.GetFiles(ProgramDir, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(root, "bin", Path.GetRelativePath(ProgramDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            XDocument config = new XDocument(Config);
            // ExportPath is a setting element with a value child, while StoreType and StoreNumber
            // are appSettings add entries with a value attribute.
            Entry(config, "setting", "name", "ExportPath").Element("value").Value = ExportPath;
            Entry(config, "add", "key", "StoreType").SetAttributeValue("value", storeType);
            Entry(config, "add", "key", "StoreNumber").SetAttributeValue("value", storeNumber);
            if (password != null)
            {
                XElement app = Entry(config, "add", "name", "App");
                // The builder swaps only the Password and keeps the rest of the App connection
                // string.
                app.SetAttributeValue("connectionString", new SqlConnectionStringBuilder((string)app.Attribute("connectionString")) { Password = password }.ConnectionString);
            }
            // Saved beside the copied FLoad.dll, which is where the program reads its config.
            config.Save(Path.Combine(root, "bin", "FLoad.dll.config"));
        }

        /// <summary>
        /// Runs the program with stubs/ first on PATH, and returns all that it printed.
        /// </summary>
        public string Run(string input, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(root, "bin", "FLoad.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            // Programs started by bare name are found in the Stubs folder before the system's.
            start.Environment["PATH"] = Metadata("Stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Write(input);
                // Closing stdin gives the program end of input once the typed answer is used up.
                p.StandardInput.Close();
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and block the child.
                Task<string> error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // Fails the test if the program runs past two minutes.
                Assert.True(p.WaitForExit(120000));
                // Stderr is appended after stdout, not interleaved with it.
                return output + error.Result;
            }
        }

        public string[] Zips(string storeId)
        {
            // Matches only zips whose second name part is storeId, e.g.
            // FLoad_2201_20260102-030405.zip.
            return Directory.GetFiles(ExportPath, $"FLoad_{storeId}_*.zip");
        }

        /// <summary>
        /// Empties every table and loads tests/seed.sql into the application database, and one
        /// date_dim row into the DW database.
        /// </summary>
        public static void Seed()
        {
            // sp_MSforeachtable runs the DELETE once per user table, with ? replaced by the table
            // name.
            Execute(AppDb, "EXEC sp_MSforeachtable 'DELETE FROM ?'");
            // seed.sql is read from the test's output folder.
            Execute(AppDb, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql")));
            Execute(DwDb, "DELETE FROM date_dim; INSERT INTO date_dim VALUES ('from dw')");
        }

        public static void Execute(string connectString, string sql)
        {
            using (SqlConnection conn = new SqlConnection(connectString))
            using (SqlCommand command = new SqlCommand(sql, conn))
            {
                conn.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A table's rows as bcp writes them: fields joined by '¬', NULL as nothing; sorted.
        /// </summary>
        public static string[] Rows(string table)
        {
            List<string> rows = new List<string>();
            using (SqlConnection conn = new SqlConnection(AppDb))
            using (SqlCommand command = new SqlCommand("SELECT * FROM " + table, conn))
            {
                conn.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(string.Join("¬", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
                }
            }
            // Ordinal sorting matches Lines, so the two compare regardless of row order.
            return rows.Order(StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// The lines of one .dat file in a zip, sorted.
        /// </summary>
        public static string[] Lines(string zip, string entry)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            using (StreamReader reader = new StreamReader(archive.GetEntry(entry).Open()))
            {
                // Splitting on '\n' and dropping empty entries removes the trailing blank line.
                return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Order(StringComparer.Ordinal).ToArray();
            }
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private static string Metadata(string key)
        {
            // Single throws when the key is missing or appears more than once.
            return Path.GetFullPath(typeof(Install).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value);
        }

        private static string ConnectionString(string name)
        {
            return (string)Entry(Config, "add", "name", name).Attribute("connectionString");
        }

        /// <summary>
        /// The one config element with that tag whose attribute has that value.
        /// </summary>
        private static XElement Entry(XDocument config, string tag, string attribute, string value)
        {
            // A missing attribute casts to null rather than throwing, and Single throws unless
            // exactly one element matches.
            return config.Descendants(tag).Single(e => (string)e.Attribute(attribute) == value);
        }
    }
}
