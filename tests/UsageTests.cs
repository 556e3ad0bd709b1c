/*
 * Each argument set is incomplete or asks for help (-? alone, -s without -d, -d in without -f),
 * and every one must print the usage text for both export and import.
 */
using Xunit;

namespace FLoad.Tests
{
    public class UsageTests
    {
        [Theory]
        [InlineData("-?")]
        [InlineData("-s", "2201")]
        [InlineData("-d", "in")]
        public void ShowsUsage(params string[] args)
        {
            using (Install install = new Install())
            {
                string output = install.Run("", args);
                Assert.Contains("USAGE:", output);
                Assert.Contains("FLoad.exe -d out [-s store #]", output);
                Assert.Contains("FLoad.exe -d in -f Path\\filename.zip", output);
            }
        }
    }
}
