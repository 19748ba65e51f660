/*
 * Lists the Crystal Reports engine runtimes in the Windows .NET assembly cache by reading the
 * subfolder names of the engine's folder there. It returns an empty list if that folder is absent
 * or any exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elderix.Crystal.Control
{
    public static class InstalledRuntimeController
    {
        public static List<string> GetInstalledRuntimes()
        {
            try
            {
                var probePath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\assembly\GAC_MSIL\CrystalDecisions.CrystalReports.Engine";

                if (!Directory.Exists(probePath))
                {
                    return new List<string>();
                }

                // Each subfolder yields one entry: its name with the fixed suffix removed.
                return Directory.GetDirectories(probePath)
                    .Select(x => Path.GetFileName(x.Replace("__692fbea5521e1304", "")))
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
