/*
 * Loads the report whose path is the first command-line argument and prints what the Crystal
 * helpers see in it. It first preloads the runtime, then lists the installed runtime versions and
 * the main report's needed parameters with their kinds. It then opens the report against a SQL
 * Server database with two parameter values and translates its keywords for language 9. Last, it
 * dumps the formulas, text objects and table connections of the main report and of each subreport,
 * then the parameters' current values, and the using block disposes the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Elderix.Crystal.Control;
using Elderix.Crystal.Model;

namespace Elderix.Crystal.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no arguments this throws IndexOutOfRangeException before anything is loaded.
            var path = args[0];
            CrystalReportController.PreloadCrystalRuntime();
            Console.WriteLine($"Installed runtimes: {string.Join(", ", InstalledRuntimeController.GetInstalledRuntimes())}");
            foreach (var parameter in CrystalReportController.GetNeededParameterNamesFromCrystalReportFileEx(path))
            {
                Console.WriteLine($"Needed parameter {parameter.Name}: {parameter.ParameterType}");
            }

            var parameters = new Dictionary<string, object> { ["DocKey@"] = 42, ["DocDate"] = "2026-12-01" };
            using (var report = CrystalReportController.GetReportDocument(path, "localhost", "SBODEMOUS", "sa", "secret", false, true, true, parameters, DatabaseSource.MsSql))
            {
                Console.WriteLine($"Keywords: {string.Join(", ", CrystalReportController.GetTranslationKeyWordsInCrystal(report))}");
                var translations = new List<CrystalTranslationModel>
                {
                    new CrystalTranslationModel { Keyword = "#[INVOICE]", DefaultTranslation = "Invoice", Lines = { new CrystalTranslationLine { LanguageCode = 9, Translation = "Rechnung" } } },
                    new CrystalTranslationModel { Keyword = "$[CUSTOMER]", DefaultTranslation = "Customer", Lines = { new CrystalTranslationLine { LanguageCode = 9, Translation = "Kunde" } } },
                    new CrystalTranslationModel { Keyword = "#[LINE]", DefaultTranslation = "Line" }
                };
                // Keywords are replaced in place on the open report, so the dumps below show
                // translated text; #[LINE] has no language-9 line and falls back to its default.
                CrystalReportController.CheckAndReplaceTranslationKeyWordsIfNeeded(report, translations, 9);

                // Walks the main report first and then each subreport, since each keeps its own
                // formulas, text objects and tables.
                foreach (var document in new[] { report }.Concat(report.Subreports.Cast<ReportDocument>()))
                {
                    foreach (FormulaFieldDefinition formula in document.DataDefinition.FormulaFields)
                    {
                        Console.WriteLine($"Formula {formula.Name}: {formula.Text}");
                    }
                    foreach (var text in document.ReportDefinition.ReportObjects.OfType<TextObject>())
                    {
                        Console.WriteLine($"Text: {text.Text}");
                    }
                    foreach (Table table in document.Database.Tables)
                    {
                        var connection = table.LogOnInfo.ConnectionInfo;
                        // Lookup returns null when a table has no Connection String logon
                        // property, and that null prints as empty text.
                        Console.WriteLine($"Table {table.Name}: server {connection.ServerName}, database {connection.DatabaseName}, connection string {connection.LogonProperties.Lookup("Connection String")}");
                    }
                }
                foreach (ParameterField parameter in report.ParameterFields)
                {
                    Console.WriteLine($"Parameter {parameter.Name}: {string.Join(", ", parameter.CurrentValues.Cast<object>())}");
                }
            }
        }
    }
}
