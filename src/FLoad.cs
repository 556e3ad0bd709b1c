/*
 * Exports per-store reference and product data to a zip of bcp text files, or imports such a zip
 * by emptying the same tables and bulk-loading them back. Main checks the switches and DoWork
 * picks the direction from -d. Both directions work through one ordered list of LoadDataSource
 * entries from GetDataSources. Export runs one bcp queryout per source into the ExportPath folder,
 * then zips and deletes the .dat files for each store. Import unzips beside the archive, checks
 * that every .dat is present, disables triggers and constraints, deletes all tables in reverse
 * order, then runs bcp in for each table in list order.
 */
using Dapper;
using Rebex.IO;
using Rebex.IO.Compression;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CydeRex
{
    internal class FLoad
    {
        /// <summary>
        /// Launched by bare name, so bcp.exe has to be found through the process search path when
        /// started.
        /// </summary>
        const string BCP_PRG = "bcp.exe";

        private static void Main(string[] args)
        {
            try
            {
                using (ConsoleApp ca = new ConsoleApp(args, false))
                {
                    // Usage is shown for -? or when -d is absent; the -d value itself is only
                    // checked in DoWork.
                    if (ca.CommandLineParser.Params.ContainsKey("?") ||
                        !ca.CommandLineParser.Params.ContainsKey("d"))
                    {
                        ShowUsage();
                        return;
                    }
                    DoWork(ca);
                }
            }
            catch (Exception e)
            {
                // Exceptions from parsing, export, import or a failed bcp run all end here and go
                // to ExceptionHandler at Error level.
                ExceptionHandler.Handle(e, null, LogEventLevel.Error);
            }
        }

        private static void DoWork(ConsoleApp ca)
        {
            // One list serves both directions, so its order is the export order and the load
            // order, and its reverse is the delete order.
            List<LoadDataSource> dataSources = GetDataSources();

            // The value is upper-cased, so "out", "Out" and "OUT" all match; any -d value other
            // than OUT or IN falls through and does nothing.
            if (ca.CommandLineParser.Params["d"].ToUpper() == "OUT") // 	-d OUT [-s 9999]
            {
                string path = Properties.Settings.Default.ExportPath;
                if (!Directory.Exists(path))
                {
                    Log.Error($"Directory does not exist:  {path}");
                    return;
                }

                if (!ca.CommandLineParser.Params.ContainsKey("s"))
                {
                    // The answer is trimmed and upper-cased, so " all " is accepted; any other
                    // text cancels without exporting.
                    Console.WriteLine("No store selected.  Type 'all' to export source data for all stores, anything else to cancel");
                    var answer = Console.ReadLine();
                    if (answer.Trim().ToUpper() != "ALL")
                    {
                        Log.Debug("EXPORT CANCELLED");
                        return;
                    }

                    List<short> storeIds = GetStores();
                    // Each store gets its own bcp run, archive and cleanup in turn, and an
                    // exception from one store stops all later stores.
                    foreach (short storeId in storeIds)
                        ExportSourceData(dataSources, storeId, path);
                }
                else
                {
                    // short.Parse throws for text that is not a number or lies outside -32768 to
                    // 32767, and Main's handler receives it.
                    ExportSourceData(dataSources, short.Parse(ca.CommandLineParser.Params["s"]), path);

                }
            }

            else if (ca.CommandLineParser.Params["d"].ToUpper() == "IN") // -d IN -f ???.zip
            {
                if (!ca.CommandLineParser.Params.ContainsKey("f"))
                {
                    ShowUsage();
                    return;

                }
                if (!File.Exists(ca.CommandLineParser.Params["f"]))
                {
                    Log.Error($"File does not exist: {ca.CommandLineParser.Params["f"]}");
                    return;
                }
                // The false result for a missing .dat file is not checked here, because
                // ImportLoadData has already logged it.
                ImportLoadData(dataSources, ca.CommandLineParser.Params["f"]);
            }
        }

        /// <summary>
        /// Bundles every .dat file in the export folder into a new timestamped zip and then deletes
        /// the .dat files that were listed before zipping.
        /// </summary>
        private static void AddSourceToZipArchive(string path, short storeId)
        {
            // The list is taken before the archive exists, so the delete loop below removes only
            // files present at this point.
            var files = Directory.GetFiles(path, "*.dat");
            List<string> paths = new List<string>();
            for (int i = 0; i < files.Length; i++)
            {
                paths.Add(Path.Combine(path, files[i]));
            }

            paths.Sort();

            // Names follow FLoad_{storeId}_yyyyMMdd-HHmmss.zip, so two exports of one store within
            // the same second collide and go through the suffix loop below.
            string dest = Path.Combine(path, $"FLoad_{storeId}_{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            if (File.Exists(dest))
            {
                bool more = true;
                // Each retry builds on the previous candidate, so names run ^A, then
                // ^A^B, then ^A^B^C, until one is free.
                int i = 'A';
                do
                {
                    FileInfo fi = new FileInfo(dest);
                    string nn = $"{Path.GetFileNameWithoutExtension(fi.Name)}^{(char)i}{fi.Extension}";
                    dest = Path.Combine(fi.DirectoryName, nn);
                    more = File.Exists(dest);
                    i++;
                } while (more);
            }
            Log.Debug($"zipping to '{dest}'");
            using (ZipArchive za = new ZipArchive(dest))
            {
                za.ProgressChanged += Za_ZipProgressChanged;
                // The wildcard puts every .dat in the folder at the archive root, including files
                // not written by this run, and the .zip itself never matches it.
                za.Add(path + "\\*.dat", "\\");    // include all files                
            }

            // The deletes run after the using block has closed and written the archive.
            foreach (var item in paths)
            {
                File.Delete(item);
            }
            Log.Debug(dest);
        }

        /// <summary>
        /// Runs bcp once per source for one store into path\DestTable.dat and then zips the
        /// results. It returns true only when every run succeeds, because any failure throws.
        /// </summary>
        private static bool ExportSourceData(List<LoadDataSource> sources, short storeId, string path)
        {
            Log.Debug($"Store # {storeId:g0}:  Handling {sources.Count:n0} extract sources...");

            string storeType = null;
            if (Settings.Licensing.StoreType == StoreType.HeadQuarters)
                storeType = "Hq";
            else
                storeType = "Store";

            // Both connection strings are parsed so their server, catalog, user and password can
            // be handed to bcp as separate switches.
            string connectString = App.Instance.Connection.AppConnectString;
            SqlConnectionStringBuilder saScsb = new SqlConnectionStringBuilder();
            saScsb.PersistSecurityInfo = true;
            saScsb.ConnectionString = connectString;

            string sgDwSqlAccountConnString = App.Instance.Connection.DwConnectString;
            SqlConnectionStringBuilder saSgDwScsb = new SqlConnectionStringBuilder();
            saSgDwScsb.PersistSecurityInfo = true;
            saSgDwScsb.ConnectionString = sgDwSqlAccountConnString;

            Stopwatch sw = new Stopwatch();
            // Passed to bcp with -t as the field terminator, and ImportLoadData uses the same
            // character, so the two must stay equal.
            char delimitChar = '¬';
            foreach (LoadDataSource item in sources)
            {
                Log.Debug($"exporting '{item.DestTable}'");

                // %db% becomes the catalog of the connection chosen by ExtractDb, and %storeid%
                // becomes the plain number, so store 2201 yields "WHERE StoreId = 2201".
                string query = item.Sql.Replace("%db%", item.ExtractDb == DbType.Sg ? saScsb.InitialCatalog : saSgDwScsb.InitialCatalog);
                query = query.Replace("%storeid%", $"{storeId:g0}");
                using Process p = new Process();
                // queryout runs the quoted query and writes its rows in character mode (-c) to
                // DestTable.dat. The data source chosen by ExtractDb supplies the server, user and
                // password.
                string args = $"\"{query}\" QUERYOUT \"{Path.Combine(path, item.DestTable)}.dat\" -t {delimitChar} -c "
                     + $"-S {(item.ExtractDb == DbType.Sg ? saScsb.DataSource : saSgDwScsb.DataSource)} "
                     + $"-U {(item.ExtractDb == DbType.Sg ? saScsb.UserID : saSgDwScsb.UserID)} "
                     + $"-P {(item.ExtractDb == DbType.Sg ? saScsb.Password : saSgDwScsb.Password)} ";
                sw.Reset();
                sw.Start();
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = BCP_PRG,
                    Arguments = args,
                    RedirectStandardError = false,
                    RedirectStandardOutput = true,      //this is needed for redirecting output to ReadLine
                    UseShellExecute = false,            //needed for redirect
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = false
                };

                p.Start();
                // Reading all of stdout before WaitForExit keeps bcp from blocking on a full
                // output pipe while this process waits for it to exit.
                string stdOut = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                sw.Stop();
                Log.Debug($"     > {sw.Elapsed.Hours}h {sw.Elapsed.Minutes}m {sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds:00}s");

                int exitCode = p.ExitCode;
                if (exitCode != 0)
                {
                    // The logged arguments have the "-P password " part replaced with "-P **** ".
                    Log.Error("BCP error: Args:{args}, ExitCode:{exitCode}, StdOut:{stdOut}",
                        args.Replace($"-P {(item.ExtractDb == DbType.Sg ? saScsb.Password : saSgDwScsb.Password)} ", "-P **** "), exitCode, stdOut);
                    // The throw skips the remaining sources and the zip step, so .dat files
                    // already written stay in the folder, and the next archive's wildcard would
                    // include them.
                    throw new Exception($"BCP failed: {stdOut}");
                }
            }

            AddSourceToZipArchive(path, storeId);
            return true;
        }

        /// <summary>
        /// DestTable names both the .dat file and the table loaded on import. IdentityColumn=true
        /// makes the import reseed the table and load with -E. Entries without the DbType argument
        /// read from the Sg catalog.
        /// </summary>
        private static List<LoadDataSource> GetDataSources()
        {
            List<LoadDataSource> retVal = new List<LoadDataSource>();

            // Only the tables whose query has a %storeid% filter are limited to the chosen store,
            // and this is one of them.
            retVal.Add(new LoadDataSource("StoreConfig", false,
            @"SELECT 
    *
FROM 
    %db%..StoreConfig
WHERE StoreId = %storeid%"));
            retVal.Add(new LoadDataSource("Numbers", false,
            @"SELECT 
    * 
FROM 
    %db%..Numbers"));
            retVal.Add(new LoadDataSource("MajorDepartment", false,
            @"SELECT 
    *
FROM 
    %db%..MajorDepartment"));
            retVal.Add(new LoadDataSource("Department", false,
            @"SELECT 
    *
FROM 
    %db%..Department"));
            retVal.Add(new LoadDataSource("ProductBatchType", true,
            @"SELECT 
    *
FROM 
    %db%..ProductBatchType"));
            retVal.Add(new LoadDataSource("LabelReportDef", false,
            @"SELECT 
	*
FROM 
	%db%..LabelReportDef"));
            retVal.Add(new LoadDataSource("LocationNameMaster", false,
            @"SELECT 
	*
FROM 
	%db%..LocationNameMaster"));
            retVal.Add(new LoadDataSource("Supplier", false,
            @"SELECT 
    *
FROM 
    %db%..Supplier"));
            retVal.Add(new LoadDataSource("SupplierSchedule", false,
            @"SELECT 
    *
FROM 
    %db%..SupplierSchedule"));
            retVal.Add(new LoadDataSource("Tag", true,
            @"SELECT 
    *
FROM 
    %db%..Tag"));
            retVal.Add(new LoadDataSource("CostAdjustmentTypeMaster", false,
            @"SELECT 
    *
FROM 
    %db%..CostAdjustmentTypeMaster"));
            retVal.Add(new LoadDataSource("BatchDescriptionMaster", false,
            @"SELECT 
    *
FROM 
    %db%..BatchDescriptionMaster"));
            retVal.Add(new LoadDataSource("Brand", true,
            @"SELECT 
    *
FROM 
    %db%..Brand"));
            retVal.Add(new LoadDataSource("CategoryClass", false,
            @"SELECT 
    * 
FROM
    %db%..CategoryClass"));
            retVal.Add(new LoadDataSource("Product", false,
            @"SELECT 
	*
FROM 
	%db%..Product"));
            // row_id is exported negated, so a source row 42 is written as -42. Rows with no
            // StoreId are included along with the store's own rows.
            retVal.Add(new LoadDataSource("ProductAudit", true,
            @"SELECT 
	row_id * -1 as row_id
	,audit_time
	,audit_type
	,user_name
	,Source
	,Category
	,Upc
	,FieldName
	,NewValue
	,OldValue
	,ExtraInfo
	,StoreId
FROM %db%..ProductAudit
WHERE StoreId IS NULL OR StoreId = %storeid%"));
            retVal.Add(new LoadDataSource("ProductStore", false,
            @"SELECT 
	*
FROM 
	%db%..ProductStore
WHERE StoreId = %storeid%"));
            retVal.Add(new LoadDataSource("ProductPrice", false,
            @"SELECT 
	*
FROM 
	%db%..ProductPrice
WHERE StoreId = %storeid%"));
            retVal.Add(new LoadDataSource("Register4680", false,
            @"SELECT 
	*
FROM 
	%db%..Register4680
WHERE StoreId = %storeid%"));
            retVal.Add(new LoadDataSource("SupplierProduct", false,
            @"SELECT 
	*
FROM 
	%db%..SupplierProduct"));
            retVal.Add(new LoadDataSource("MultiStoreSupplier", false,
            @"SELECT 
	*
FROM 
	%db%..MultiStoreSupplier
WHERE StoreId = %storeid%"));
            retVal.Add(new LoadDataSource("ProductSign", false,
            @"SELECT 
	*
FROM 
	%db%..ProductSign"));
            retVal.Add(new LoadDataSource("ProductTag", false,
            @"SELECT 
    *
FROM 
    %db%..ProductTag"));
            retVal.Add(new LoadDataSource("ProductMarkup", true,
            @"SELECT 
	*
FROM 
	%db%..ProductMarkup"));
            retVal.Add(new LoadDataSource("ProductCostAdjustment", true,
            @"SELECT 
	*
FROM 
	%db%..ProductCostAdjustment"));
            retVal.Add(new LoadDataSource("ProductXRef", false,
            @"SELECT 
    *
FROM 
    %db%..ProductXRef"));
            retVal.Add(new LoadDataSource("Notes", false,
            @"SELECT 
    *
FROM 
    %db%..Notes"));
            retVal.Add(new LoadDataSource("AllowanceBatchHeader", true,
            @"SELECT 
	*
FROM 
	%db%..AllowanceBatchHeader"));
            retVal.Add(new LoadDataSource("AllowanceBatchDetail", false,
            @"SELECT 
	*
FROM 
	%db%..AllowanceBatchDetail"));
            retVal.Add(new LoadDataSource("CostBatchHeader", true,
            @"SELECT 
	*
FROM 
	%db%..CostBatchHeader"));
            retVal.Add(new LoadDataSource("CostBatchDetail", false,
            @"SELECT 
	*
FROM 
	%db%..CostBatchDetail"));
            // Only released batches that have a ProductBatchStore row for this store are exported.
            retVal.Add(new LoadDataSource("ProductBatchHeader", true,
             @"SELECT
	pbh.*
FROM 
	%db%..ProductBatchHeader pbh 
WHERE 
	pbh.ReleasedTime IS NOT NULL
	AND EXISTS (
		SELECT StoreId FROM %db%..ProductBatchStore pbs WHERE pbs.batchid = pbh.batchid AND pbs.StoreId = %storeid%
	)"));
            // The outer rows are not limited to this store, so every store's assignment row for a
            // qualifying batch is exported, and DISTINCT drops duplicates from the join.
            retVal.Add(new LoadDataSource("ProductBatchStore", false,
             @"SELECT DISTINCT
	pbs.* 
FROM 
	%db%..ProductBatchStore pbs 
INNER JOIN %db%..ProductBatchHeader pbh ON
	pbh.batchid = pbs.batchid
WHERE 
	pbh.ReleasedTime IS NOT NULL
	AND EXISTS ( SELECT StoreId FROM %db%..ProductBatchStore pbs WHERE pbs.batchid = pbh.batchid AND pbs.StoreId = %storeid% )"));
            retVal.Add(new LoadDataSource("ProductBatchDetail", false,
             @"SELECT DISTINCT
	pbd.*
FROM
	%db%..ProductBatchDetail pbd
INNER JOIN %db%..ProductBatchHeader pbh ON
	pbh.batchid = pbd.batchid
WHERE 
	pbh.ReleasedTime IS NOT NULL
	AND EXISTS ( SELECT StoreId FROM %db%..ProductBatchStore pbs WHERE pbs.batchid = pbh.batchid AND pbs.StoreId = %storeid% )"));
            retVal.Add(new LoadDataSource("AllowanceType", false,
            @"SELECT 
    *
FROM 
    %db%..AllowanceType"));
            retVal.Add(new LoadDataSource("BatchTypeMaster", false,
            @"SELECT 
    *
FROM 
    %db%..BatchTypeMaster"));
            retVal.Add(new LoadDataSource("ChargeType", false,
            @"SELECT 
    *
FROM 
    %db%..ChargeType"));
            retVal.Add(new LoadDataSource("DealType", false,
            @"SELECT 
    *
FROM 
    %db%..DealType"));
            retVal.Add(new LoadDataSource("LabelType", false,
            @"SELECT 
    *
FROM 
    %db%..LabelType"));
            retVal.Add(new LoadDataSource("PriceMethod", false,
            @"SELECT 
    *
FROM 
    %db%..PriceMethod"));
            retVal.Add(new LoadDataSource("ProductBatchStatus", false,
            @"SELECT 
    *
FROM 
    %db%..ProductBatchStatus"));
            retVal.Add(new LoadDataSource("ProductStatus", false,
            @"SELECT 
    *
FROM 
    %db%..ProductStatus"));
            retVal.Add(new LoadDataSource("ProductType", false,
            @"SELECT 
    *
FROM 
    %db%..ProductType"));
            retVal.Add(new LoadDataSource("ReceivingDocStatus", false,
            @"SELECT 
    *
FROM 
    %db%..ReceivingDocStatus"));
            retVal.Add(new LoadDataSource("ReceivingDocType", false,
            @"SELECT 
    *
FROM 
    %db%..ReceivingDocType"));
            retVal.Add(new LoadDataSource("UnitOfMeasure", false,
            @"SELECT 
    *
FROM 
    %db%..UnitOfMeasure"));
            retVal.Add(new LoadDataSource("SILTempDictionary", false,
            @"SELECT 
    *
FROM 
    %db%..SILTempDictionary"));
            retVal.Add(new LoadDataSource("ShipTypeMaster", false,
            @"SELECT 
    *
FROM 
    %db%..ShipTypeMaster"));
            retVal.Add(new LoadDataSource("CompetitivePrice", false,
            @"SELECT 
    *
FROM 
    %db%..CompetitivePrice"));

            // date_dim is the one entry read from the SgDw catalog. Import still loads it into the
            // application catalog, like every other table.
            retVal.Add(new LoadDataSource("date_dim", false,
            @"SELECT 
    *
FROM 
    %db%..date_dim", DbType.SgDw));


            return retVal;
        }

        /// <summary>
        /// At headquarters, returns every StoreConfig store except rows whose SoftwareVersion is
        /// 'HQ'. Elsewhere, returns only this installation's store number.
        /// </summary>
        private static List<short> GetStores()
        {
            if (Settings.Licensing.StoreType == StoreType.HeadQuarters)
            {
                using (SqlConnection conn = Shared.Biz.Utils.NewConnection(ConnectionType.CydeRex))
                {
                    return conn.Query<short>("SELECT StoreId FROM StoreConfig WHERE SoftwareVersion <> 'HQ'").ToList();
                }
            }

            // The store number is cast to short, which matches the %storeid% substitution and the
            // -s parse.
            return new List<short>() { (short)Settings.Shared.StoreNumber };
        }

        /// <summary>
        /// Unzips the bundle beside itself, overwriting files there. It then empties every source
        /// table and reloads each one from its DestTable.dat. Every source needs a file in the
        /// bundle, or the import stops before any table is emptied.
        /// </summary>
        private static bool ImportLoadData(List<LoadDataSource> sources, string file)
        {
            // Extraction goes into the zip's own folder, and that folder is where the existence
            // checks and bcp look for the .dat files.
            UnzipFile(file);

            // the zip's folder now holds the load data files
            // (filename matches destination table name, extension will be .dat)

            foreach (LoadDataSource item in sources)
            {
                // For example, C:\Temp\FLoad_x.zip leads to a check for C:\Temp\Product.dat,
                // C:\Temp\Brand.dat and so on.
                string dat = $"{Path.Combine(Path.GetDirectoryName(file), item.DestTable)}.dat";
                if (!File.Exists(dat))
                {
                    Log.Error($"File does not exist: {dat}");
                    return false;
                }
            }

            // bcp always loads into the application connection's server and catalog with its
            // credentials, whichever database each source was extracted from.
            string connectString = App.Instance.Connection.AppConnectString;
            SqlConnectionStringBuilder saScsb = new SqlConnectionStringBuilder();
            saScsb.PersistSecurityInfo = true;
            saScsb.ConnectionString = connectString;

            Stopwatch sw = new Stopwatch();
            char delimitChar = '¬';

            // No transaction spans the deletes and loads, and bcp runs in its own process with its
            // own login. A failure therefore leaves earlier tables reloaded and later ones empty.
            using (SqlConnection conn = Shared.Biz.Utils.NewConnection(ConnectionType.CydeRexSqlAccount))
            {
                try
                {
                    // Triggers and constraints are switched off around the whole delete and load, and
                    // are switched back on after the last table loads, or when the delete or a load fails.
                    Data.MsSqlUtils.DisableTriggers(conn);
                    Data.MsSqlUtils.DisableConstraints(conn);

                    // delete from destination tables
                    for (int i = sources.Count - 1; i >= 0; i--)
                    {
                        Log.Debug("delete all from {0}", sources[i].DestTable);
                        // Deleting in reverse list order empties later entries, such as detail
                        // tables, before the earlier entries they follow. A commandTimeout of 0
                        // sets no time limit for large tables.
                        conn.Execute("DELETE FROM " + sources[i].DestTable, commandTimeout: 0);
                        // RESEED 0 on an emptied table makes the next generated identity 1 when
                        // the increment is 1.
                        if (sources[i].IdentityColumn)
                            conn.Execute($"DBCC CHECKIDENT ({sources[i].DestTable}, RESEED, 0)");
                    }

                    // import load data files
                    foreach (LoadDataSource item in sources)
                    {
                        //load .dat file
                        Log.Debug($"import '{item.DestTable}'.dat");

                        using Process p = new Process();

                        string args = string.Empty;
                        // Tables flagged IdentityColumn add -E so bcp keeps the identity values
                        // from the file instead of generating new ones.
                        if (!item.IdentityColumn)
                        {
                            args = $"{saScsb.InitialCatalog}..{item.DestTable} IN \"{Path.Combine(Path.GetDirectoryName(file), item.DestTable)}.dat\" -t {delimitChar} -c "
                                 + $"-S {saScsb.DataSource} -U {saScsb.UserID} -P {saScsb.Password} ";
                        }
                        else
                        {
                            args = $"{saScsb.InitialCatalog}..{item.DestTable} IN \"{Path.Combine(Path.GetDirectoryName(file), item.DestTable)}.dat\" -t {delimitChar} -c -E "
                                 + $"-S {saScsb.DataSource} -U {saScsb.UserID} -P {saScsb.Password} ";
                        }

                        sw.Reset();
                        sw.Start();
                        p.StartInfo = new ProcessStartInfo()
                        {
                            FileName = BCP_PRG,
                            Arguments = args,
                            RedirectStandardError = false,
                            RedirectStandardOutput = true,      //this is needed for redirecting output to ReadLine
                            UseShellExecute = false,            //needed for redirect
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = false
                        };

                        p.Start();
                        string stdOut = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                        sw.Stop();
                        Log.Debug($"     > {sw.Elapsed.Hours}h {sw.Elapsed.Minutes}m {sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds:0}s");

                        int exitCode = p.ExitCode;
                        if (exitCode != 0)
                        {
                            Log.Error("BCP error: Args:{args}, ExitCode:{exitCode}, StdOut:{stdOut}",
                                args.Replace($"-P {saScsb.Password} ", "-P **** "), exitCode, stdOut);
                            // The throw leaves the load loop at once, and the finally block still
                            // turns triggers and constraints back on before the exception reaches
                            // Main.
                            throw new Exception($"BCP failed: {stdOut}");
                        }
                    }
                }
                finally
                {
                    Data.MsSqlUtils.EnableTriggers(conn);
                    Data.MsSqlUtils.EnableConstraints(conn);
                }
            }

            return true;
        }

        /// <summary>
        /// Usage text is written through the Debug-level logger rather than directly to the
        /// console.
        /// </summary>
        private static void ShowUsage()
        {
            Log.Debug("");
            Log.Debug("======================================================");
            Log.Debug("USAGE:");
            Log.Debug("---- EXPORT ----");
            Log.Debug("       FLoad.exe -d out [-s store #]");
            Log.Debug("         eg. FLoad.exe -d out");
            Log.Debug("             FLoad.exe -d out -s 9999");
            Log.Debug("---- IMPORT ----");
            Log.Debug("       FLoad.exe -d in -f Path\\filename.zip");
            Log.Debug("         eg. FLoad.exe -d in -f C:\\Temp\\FLoad_2201_123456789.zip");
            Log.Debug("======================================================");
            Log.Debug("");
        }

        /// <summary>
        /// Extracts every entry of the archive into the directory that contains it.
        /// </summary>
        private static void UnzipFile(string file)
        {
            string dir = Path.GetDirectoryName(file);
            Log.Debug("unzip {0} to {1}", file, dir);

            using (ZipArchive za = new ZipArchive(file))
            {
                za.ProgressChanged += Za_UnzipProgressChanged;
                // OverwriteAll replaces same-named .dat files left in that directory by an earlier
                // import.
                za.ExtractAll(dir, Rebex.IO.TransferMethod.Copy, ActionOnExistingFiles.OverwriteAll);
            }

            Log.Debug("unzipped ok");
        }

        private static void Za_UnzipProgressChanged(object sender, ZipProgressChangedEventArgs e)
        {
            // Only finished items are logged, and FilesProcessed + 1 makes the count start at 1,
            // as in "(1/N)".
            if (e.OperationStep == ArchiveOperationStep.ItemDone)
                Log.Debug("UNZIP: ({0}/{1}) {2}: {3:n0}b", e.FilesProcessed + 1, e.FilesTotal, e.ExternalItemPath, e.CurrentFileLength);
        }

        private static void Za_ZipProgressChanged(object sender, ZipProgressChangedEventArgs e)
        {
            if (e.OperationStep == ArchiveOperationStep.ItemDone)
                Log.Debug("ZIP: ({0}/{1}) {2}: {3:n0}b", e.FilesProcessed + 1, e.FilesTotal, e.ExternalItemPath, e.CurrentFileLength);
        }
    }
}
