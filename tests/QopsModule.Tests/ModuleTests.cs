/*
 * Imports the module into a fresh host and checks its command list: 64 commands, each prefixed
 * "QOps-". It also checks that QOps-Version's single output starts with
 * QopsVersion.GetFullVersion().
 */
using System.Linq;
using Xunit;

namespace QopsModule.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ModuleLoadsWithAllCmdletsAndWritesItsVersion()
        {
            using var host = new ModuleHost();

            var names = host.Run("Get-Command -Module QOpsModule | ForEach-Object Name").Select(x => x.ToString()).ToList();
            var version = host.Run("QOps-Version -NoAutoUpdate").Single().ToString();

            Assert.Equal(64, names.Count);
            Assert.All(names, x => Assert.StartsWith("QOps-", x));
            Assert.StartsWith(QopsVersion.GetFullVersion(), version);
        }
    }
}
