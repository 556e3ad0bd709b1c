/*
 * Runs the built program's export against freshly seeded databases and checks the zips it leaves
 * in ExportPath: the file name, the entry count and layout, and the rows of chosen tables. The
 * tests also check which stores a site exports and the errors it reports. Every test seeds first
 * and works in its own Install, so results don't depend on order.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace FLoad.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportsOneStore()
        {
            Install.Seed();
            using (Install install = new Install())
            {
                // An empty input means no answer is typed at a prompt; -s picks the one store to
                // export.
                install.Run("", "-d", "out", "-s", "2201");

                string zip = Assert.Single(install.Zips("2201"));
                // Name is FLoad_, the store, then an 8-digit date and a 6-digit time, e.g.
                // FLoad_2201_20260102-030405.zip.
                Assert.Matches(@"FLoad_2201_\d{8}-\d{6}\.zip$", zip);
                // No .dat file is left in ExportPath beside the zip.
                Assert.Empty(Directory.GetFiles(install.ExportPath, "*.dat"));
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    // Fifty entries, each a bare .dat name at the zip's root with no folder.
                    Assert.Equal(50, archive.Entries.Count);
                    Assert.All(archive.Entries, e => Assert.Matches(@"^\w+\.dat$", e.FullName));
                }
                // Fields are separated by '¬', and the per-store tables hold only store 2201's
                // rows.
                Assert.Equal(new[] { "2201¬5.1¬north" }, Install.Lines(zip, "StoreConfig.dat"));
                Assert.Equal(new[] { "2201¬north milk" }, Install.Lines(zip, "ProductStore.dat"));
                Assert.Equal(new[] { "2201¬north supplier" }, Install.Lines(zip, "MultiStoreSupplier.dat"));
                // Both audit rows appear; in the second, NULL fields come out as nothing between
                // separators. Lines are sorted ordinally, so "-7" comes before "-9".
                Assert.Equal(new[]
                {
                    "-7¬2026-01-02 03:04:05¬U¬ann¬pos¬dairy¬111¬Price¬2.10¬1.99¬¬2201",
                    "-9¬2026-01-04 00:00:00¬I¬cy¬hq¬bakery¬333¬Name¬Rye¬¬all stores¬"
                }, Install.Lines(zip, "ProductAudit.dat"));
                Assert.Equal(new[] { "1¬2026-02-01 00:00:00¬released" }, Install.Lines(zip, "ProductBatchHeader.dat"));
                // The batch tables keep rows for every store, including 2202.
                Assert.Equal(new[] { "1¬2201¬north", "1¬2202¬south" }, Install.Lines(zip, "ProductBatchStore.dat"));
                Assert.Equal(new[] { "1¬milk" }, Install.Lines(zip, "ProductBatchDetail.dat"));
                Assert.Equal(new[] { "bread", "milk" }, Install.Lines(zip, "Product.dat"));
                // date_dim's row comes from the DW database that Seed fills, not from the
                // application database.
                Assert.Equal(new[] { "from dw" }, Install.Lines(zip, "date_dim.dat"));
            }
        }

        /// <summary>
        /// A HeadQuarters site answering "all" exports one zip per store, while a Store site
        /// exports only its own store, whatever the answer.
        /// </summary>
        [Theory]
        [InlineData("HeadQuarters", "2201", "2201,2202")]
        [InlineData("Store", "2202", "2202")]
        public void ExportsAllStores(string storeType, string storeNumber, string expected)
        {
            Install.Seed();
            using (Install install = new Install(storeType, storeNumber))
            {
                install.Run("all\n", "-d", "out");

                string[] zips = Directory.GetFiles(install.ExportPath);
                // The second '_'-separated part of each file name is its store; it is sorted so
                // the comparison doesn't depend on directory order.
                Assert.Equal(expected.Split(','), zips.Select(z => Path.GetFileName(z).Split('_')[1]).Order());
                // Each zip's single StoreConfig row starts with that zip's own store number.
                Assert.All(zips, z => Assert.StartsWith(Path.GetFileName(z).Split('_')[1] + "¬", Assert.Single(Install.Lines(z, "StoreConfig.dat"))));
            }
        }

        [Fact]
        public void ExportRules()
        {
            Install.Seed();
            using (Install install = new Install())
            {
                // Answering "none" at the prompt cancels the export and writes nothing.
                string output = install.Run("none\n", "-d", "out");
                Assert.Contains("EXPORT CANCELLED", output);
                Assert.Empty(Directory.GetFiles(install.ExportPath));

                output = install.Run("", "-d", "out", "-s", "north");
                // A non-numeric store fails integer parsing, and the program logs the message at
                // ERR level.
                Assert.Contains("ERR] The input string 'north' was not in a correct format.", output);
                Assert.Empty(Directory.GetFiles(install.ExportPath));

                // Takes every name the run could stamp within the next 120 seconds, the same span
                // Run waits for the program, so the new zip has to take the ^A-suffixed name.
                DateTime now = DateTime.Now;
                for (int s = 0; s < 120; s++)
                    File.WriteAllText(Path.Combine(install.ExportPath, $"FLoad_2201_{now.AddSeconds(s):yyyyMMdd-HHmmss}.zip"), "");
                install.Run("", "-d", "out", "-s", "2201");
                string zip = Assert.Single(install.Zips("2201"), z => z.EndsWith("^A.zip"));
                Assert.Equal(new[] { "2201¬5.1¬north" }, Install.Lines(zip, "StoreConfig.dat"));

                // With ExportPath gone, the export must report it (the message has two spaces
                // after the colon) and not create the folder.
                Directory.Delete(install.ExportPath, true);
                output = install.Run("", "-d", "out", "-s", "2201");
                Assert.Contains($"ERR] Directory does not exist:  {install.ExportPath}", output);
                Assert.False(Directory.Exists(install.ExportPath));
            }
            // A wrong App password makes bcp fail. The error echoes its arguments with the
            // password masked as ****, and no zip is kept.
            using (Install install = new Install(password: "not-the-password"))
            {
                string output = install.Run("", "-d", "out", "-s", "2201");
                Assert.Contains("ERR] BCP error: Args:", output);
                Assert.Contains("-P **** ", output);
                Assert.DoesNotContain("not-the-password", output);
                Assert.Empty(install.Zips("2201"));
            }
        }
    }
}
