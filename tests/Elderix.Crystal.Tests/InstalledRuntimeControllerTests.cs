/*
 * Checks that InstalledRuntimeController reports each version folder found under the Windows GAC
 * folder for the Crystal engine.
 */
using System;
using System.IO;
using Elderix.Crystal.Control;
using Xunit;

namespace Elderix.Crystal.Tests
{
    [Collection("Working folder")]
    public class InstalledRuntimeControllerTests
    {
        [Fact]
        public void GetInstalledRuntimes_ListsTheVersionFoldersUnderTheProbeFolder()
        {
            var probePath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\assembly\GAC_MSIL\CrystalDecisions.CrystalReports.Engine";
            Directory.CreateDirectory(Path.Combine(probePath, "13.0.4000.0__692fbea5521e1304"));
            try
            {
                // The folder name must be reported only by its part before the double underscore.
                Assert.Equal(new[] { "13.0.4000.0" }, InstalledRuntimeController.GetInstalledRuntimes());
            }
            finally
            {
                Directory.Delete(probePath, true);
            }
        }
    }
}
