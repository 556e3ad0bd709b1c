/*
 * Exports store 2201 and loads the zip back with -d in -f, then compares every table named by an
 * entry with that entry's lines. Other tests check the errors for a missing zip or entry, and that
 * a failed bcp load leaves a table's trigger enabled.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace FLoad.Tests
{
    public class ImportTests
    {
        [Fact]
        public void ReloadsTheExportedRows()
        {
            Install.Seed();
            using (Install install = new Install())
            {
                install.Run("", "-d", "out", "-s", "2201");
                string zip = Assert.Single(install.Zips("2201"));
                // Rows are deleted from two tables and added to two others, so the comparison
                // below holds only if the import both restores and removes rows.
                Install.Execute(Install.AppDb, "DELETE FROM Product; DELETE FROM ProductAudit; INSERT INTO Brand VALUES (6, 'new'); INSERT INTO Numbers VALUES ('42')");

                string output = install.Run("", "-d", "in", "-f", zip);

                Assert.DoesNotContain(" ERR] ", output);
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    // Each entry's name without .dat is a table, and that table must hold exactly
                    // the entry's lines afterwards.
                    Assert.All(archive.Entries, e => Assert.Equal(Install.Lines(zip, e.FullName), Install.Rows(Path.GetFileNameWithoutExtension(e.FullName))));
                }
                // The negative audit ids come back unchanged.
                Assert.Equal(new[] { "-7", "-9" }, Install.Rows("ProductAudit").Select(r => r.Split('¬')[0]));
                // Rows reads the application database, so the date_dim row exported from DW is
                // loaded there.
                Assert.Equal(new[] { "from dw" }, Install.Rows("date_dim"));
            }
        }

        [Fact]
        public void ImportFailures()
        {
            Install.Seed();
            using (Install install = new Install())
            {
                string missing = Path.Combine(install.ExportPath, "FLoad_2201_missing.zip");
                // A zip path that doesn't exist is reported with the full path.
                Assert.Contains($"ERR] File does not exist: {missing}", install.Run("", "-d", "in", "-f", missing));
                // Product still holds its seeded rows after the failed run.
                Assert.Equal(new[] { "bread", "milk" }, Install.Rows("Product"));

                install.Run("", "-d", "out", "-s", "2201");
                string zip = Assert.Single(install.Zips("2201"));
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Update))
                {
                    archive.GetEntry("Tag.dat").Delete();
                }
                // The missing entry is reported as a path under ExportPath.
                Assert.Contains($"ERR] File does not exist: {Path.Combine(install.ExportPath, "Tag.dat")}", install.Run("", "-d", "in", "-f", zip));
                Assert.Equal(new[] { "bread", "milk" }, Install.Rows("Product"));

                // A load that fails still switches the triggers back on.
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Update))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("Tag.dat").Open()))
                {
                    // A row that doesn't fit Tag's columns, so bcp's load of Tag fails.
                    writer.Write("x¬bad\n");
                }
                // Puts a trigger on Tag, so there is a trigger whose state the failed load
                // affects.
                Install.Execute(Install.AppDb, "CREATE OR REPLACE TRIGGER Checked BEFORE UPDATE ON Tag FOR EACH ROW EXECUTE FUNCTION suppress_redundant_updates_trigger()");
                string output = install.Run("", "-d", "in", "-f", zip);
                Assert.Contains("ERR] BCP error: Args:sg..Tag IN", output);
                // Rows takes any table expression, so a subquery reads pg_trigger. The unquoted
                // name is stored in lower case, and 'O' is PostgreSQL's code for an enabled
                // trigger, where 'D' would mean disabled.
                Assert.Equal(new[] { "O" }, Install.Rows("(SELECT tgenabled FROM pg_trigger WHERE tgname = 'checked') t"));
            }
        }
    }
}
