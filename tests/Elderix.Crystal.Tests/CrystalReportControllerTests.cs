/*
 * Exercises CrystalReportController against the Report.rpt beside the test assembly, which is read
 * through the XML-based Crystal stub. Each test gets a fresh document, either from the controller
 * given the path or from the Load helper, so parameter and connection values set in one test don't
 * reach another. The shared state is the process working folder, which the preload test changes
 * and restores. The assertions pin down connection settings for SQL Server and HANA, parameter
 * conversion and lookup, keyword discovery and translation, and the background runtime preload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Elderix.Crystal.Control;
using Elderix.Crystal.Model;
using Xunit;

namespace Elderix.Crystal.Tests
{
    /// <summary>
    /// Sharing this xUnit collection with InstalledRuntimeControllerTests keeps the two classes
    /// from running in parallel, because this class changes the process working folder.
    /// </summary>
    [Collection("Working folder")]
    public class CrystalReportControllerTests
    {
        /// <summary>
        /// The exact SQL Server connection string expected for server sqlhost and database SBODEMO
        /// with user and password logon.
        /// </summary>
        private const string MsSqlConnectionString = "Driver={SQLOLEDB};Server=sqlhost;Database=SBODEMO;Uid=sa;Pwd=secret;";
        private static readonly string ReportPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Report.rpt");

        private static ReportDocument Load()
        {
            var reportDocument = new ReportDocument();
            reportDocument.Load(ReportPath);
            return reportDocument;
        }

        /// <summary>
        /// Gives the connection of the table at the given index among the document's own Tables,
        /// not counting subreport tables.
        /// </summary>
        private static ConnectionInfo Connection(ReportDocument reportDocument, int table) => reportDocument.Database.Tables[table].LogOnInfo.ConnectionInfo;

        private static Dictionary<string, object> Parameters(string name, object value) => new Dictionary<string, object> { [name] = value };

        [Fact]
        public void GetReportDocument_PointsMsSqlTablesAtTheDatabaseAndSetsParameters()
        {
            var reportDocument = CrystalReportController.GetReportDocument(ReportPath, "sqlhost", "SBODEMO", "sa", "secret", false, true, true, Parameters("DocKey@", 7), DatabaseSource.MsSql);

            var connection = Connection(reportDocument, 0);
            // The stub keeps raw values in CurrentValues, so the number 7 is compared directly
            // rather than through a discrete value wrapper.
            Assert.Equal(new object[] { 7 }, reportDocument.ParameterFields["DocKey@"].CurrentValues);
            Assert.Equal(new[] { "sqlhost", "SBODEMO", "sa", "secret" }, new[] { connection.ServerName, connection.DatabaseName, connection.UserID, connection.Password });
            Assert.Equal(MsSqlConnectionString, connection.LogonProperties.Lookup("Connection String"));
            // Subreport tables must be repointed as well, not only the main report's.
            Assert.Equal("SBODEMO", Connection(reportDocument.Subreports[0], 0).DatabaseName);
        }

        [Fact]
        public void GetReportDocument_PreparesLoadedDocumentForHanaAndSkipsUnknownParameterWhenAsked()
        {
            var parameters = new Dictionary<string, object> { ["Missing"] = 1, ["Customer"] = "C001" };
            // The overload that takes a loaded document, given false as the last argument, must
            // skip the unknown parameter Missing instead of throwing, while still setting
            // Customer.
            var reportDocument = CrystalReportController.GetReportDocument(Load(), "hana:30015", "SBODEMO", "SYSTEM", "manager", false, true, true, parameters, DatabaseSource.Hana, false);

            var connection = Connection(reportDocument, 0);
            Assert.Equal(new object[] { "C001" }, reportDocument.ParameterFields["Customer"].CurrentValues);
            Assert.Equal("hana:30015", connection.ServerName);
            Assert.Contains(";SERVERNODE=hana:30015;", (string)connection.LogonProperties.Lookup("Connection String"));
        }

        [Fact]
        public void GetReportDocument_FailsVerificationWithoutAServer()
        {
            // An empty server makes the stub's VerifyDatabase check fail, so the whole call must
            // throw.
            Assert.ThrowsAny<Exception>(() => CrystalReportController.GetReportDocument(ReportPath, "", "SBODEMO", "sa", "secret", false, true, true, Parameters("DocKey@", 7), DatabaseSource.MsSql));
        }

        [Fact]
        public void GetReportDocumentEx_SetsTableLogonInfoOnlyWhenAsked()
        {
            var withLogonInfo = CrystalReportController.GetReportDocumentEx(ReportPath, "sqlhost", "SBODEMO", "sa", "secret", false, Parameters("DocKey@", 7), DatabaseSource.MsSql);
            var withoutLogonInfo = CrystalReportController.GetReportDocumentEx(Load(), "sqlhost", "SBODEMO", "sa", "secret", false, Parameters("DocKey@", 7), DatabaseSource.MsSql, false);

            Assert.Equal(MsSqlConnectionString, Connection(withLogonInfo, 0).LogonProperties.Lookup("Connection String"));
            // When false is passed last, no Connection String logon property is written, yet the
            // server name and the parameter value are still applied.
            Assert.Null(Connection(withoutLogonInfo, 0).LogonProperties.Lookup("Connection String"));
            Assert.Equal("sqlhost", Connection(withoutLogonInfo, 0).ServerName);
            Assert.Equal(new object[] { 7 }, withoutLogonInfo.ParameterFields["DocKey@"].CurrentValues);
        }

        [Fact]
        public void CompatibleMsSqlAttributes_KeepTheReportsOwnLogonProperties()
        {
            // A null parameter dictionary is accepted; only the connection is under test here.
            var logonProperties = Connection(CrystalReportController.GetReportDocumentEx(ReportPath, "sqlhost", "SBODEMO", "sa", "secret", false, null, DatabaseSource.MsSql), 0).LogonProperties;

            // These values come from the report file's own logon properties and must survive the
            // controller writing its connection string.
            Assert.Equal("30", logonProperties.Lookup("Connect Timeout"));
            Assert.Equal("1", logonProperties.Lookup("Use Encryption for Data"));
            Assert.Equal("0", logonProperties.Lookup("General Timeout"));
            Assert.Equal("SQLOLEDB", logonProperties.Lookup("Provider"));
        }

        [Fact]
        public void IntegratedSecurity_DropsUserAndPasswordForATrustedConnection()
        {
            var connection = Connection(CrystalReportController.GetReportDocumentEx(ReportPath, "sqlhost", "SBODEMO", "sa", "secret", true, null, DatabaseSource.MsSql), 0);

            Assert.True(connection.IntegratedSecurity);
            // Integrated security must blank the user name and replace Uid and Pwd with
            // Trusted_Connection=yes.
            Assert.Equal("", connection.UserID);
            Assert.Equal("Driver={SQLOLEDB};Server=sqlhost;Database=SBODEMO;Trusted_Connection=yes;", connection.LogonProperties.Lookup("Connection String"));
        }

        [Theory]
        [InlineData("hana:30015", ";SERVERNODE=hana:30015;DATABASE=\"SBODEMO\";CS=\"SBODEMO\"")]
        [InlineData("NDB@hana:30013", ";SERVERNODE=hana:30013;DATABASE=\"SBODEMO\";CS=\"SBODEMO\";DATABASENAME=NDB")]
        public void HanaConnectionString_SplitsTenantFromHostAndLeavesUnsupportedTablesAlone(string server, string expectedEnd)
        {
            // A server such as NDB@hana:30013 puts the part after @ into SERVERNODE and appends
            // the part before it as DATABASENAME; hana:30015 has no @ and gets no DATABASENAME.
            var reportDocument = CrystalReportController.GetReportDocumentEx(ReportPath, server, "SBODEMO", "SYSTEM", "manager", false, null, DatabaseSource.Hana);

            var connection = Connection(reportDocument, 0);
            Assert.EndsWith(";UID=SYSTEM;PWD=manager" + expectedEnd, (string)connection.LogonProperties.Lookup("Connection String"));
            // The same connection string must also be stored as the QE_ServerDescription
            // attribute.
            Assert.Equal(connection.LogonProperties.Lookup("Connection String"), connection.Attributes.Collection.Lookup("QE_ServerDescription"));
            // The second table counts as unsupported for HANA and must be left without a
            // connection string.
            Assert.False(Connection(reportDocument, 1).LogonProperties.ContainsKey("Connection String"));
        }

        [Fact]
        public void SetParameters_SetsDiscreteNullDefaultRangeMultipleAndDateValues()
        {
            var reportDocument = Load();
            var fields = reportDocument.ParameterFields;

            CrystalReportController.SetParameters(reportDocument, new Dictionary<string, object> { ["DocKey@"] = DBNull.Value, ["DocDate"] = "2026-12-01", ["Customer"] = new CrystalReportMultipleParameter { Values = { "C1", "C2" } } });
            // DBNull.Value is expected to give the default "1" as a string, while the plain null
            // below is kept as a single null value.
            Assert.Equal(new object[] { "1" }, fields["DocKey@"].CurrentValues);
            // The hyphenated date string becomes a DateTime here, but the dotted form below stays
            // as the given string.
            Assert.Equal(new object[] { new DateTime(2026, 12, 1) }, fields["DocDate"].CurrentValues);
            Assert.Equal(new object[] { "C1", "C2" }, fields["Customer"].CurrentValues);

            CrystalReportController.SetParameters(reportDocument, new Dictionary<string, object> { ["DocKey@"] = null, ["DocDate"] = "01.12.2026", ["Customer"] = new CrystalReportRangeParameter { StartValue = "A", EndValue = "M" } });
            Assert.Equal(new object[] { null }, fields["DocKey@"].CurrentValues);
            Assert.Equal(new object[] { "01.12.2026" }, fields["DocDate"].CurrentValues);
            // A range parameter becomes one ParameterRangeValue carrying its start and end, not
            // two separate values.
            var range = (ParameterRangeValue)Assert.Single(fields["Customer"].CurrentValues);
            Assert.Equal(new object[] { "A", "M" }, new[] { range.StartValue, range.EndValue });
        }

        [Fact]
        public void SetParameters_ThrowsOnUnknownNameUnlessToldToSkipIt()
        {
            var reportDocument = Load();

            // An unknown name throws ArgumentException by default, even for DBNull.Value, and
            // passing false as the third argument makes both calls pass silently.
            Assert.Throws<ArgumentException>(() => CrystalReportController.SetParameters(reportDocument, Parameters("Missing", 1)));
            Assert.Throws<ArgumentException>(() => CrystalReportController.SetParameters(reportDocument, Parameters("Missing", DBNull.Value)));
            CrystalReportController.SetParameters(reportDocument, Parameters("Missing", 1), false);
            CrystalReportController.SetParameters(reportDocument, Parameters("Missing", DBNull.Value), false);
        }

        [Fact]
        public void GetNeededParameterNamesFromCrystalReportFile_ListsSubreportParametersToo()
        {
            // This list includes LineNum from the subreport, while the Ex variant below returns
            // only the main report's three parameters, each with its value kind.
            Assert.Equal(new[] { "DocKey@", "DocDate", "Customer", "LineNum" }, CrystalReportController.GetNeededParameterNamesFromCrystalReportFile(ReportPath));
        }

        [Fact]
        public void GetNeededParameterNamesFromCrystalReportFileEx_ListsMainReportParametersWithTypes()
        {
            var parameters = CrystalReportController.GetNeededParameterNamesFromCrystalReportFileEx(ReportPath);

            Assert.Equal(new[] { "DocKey@ NumberParameter", "DocDate DateParameter", "Customer StringParameter" }, parameters.Select(parameter => $"{parameter.Name} {parameter.ParameterType}"));
        }

        [Fact]
        public void GetTranslationKeyWordsInCrystal_FindsWordsInFormulasOfReportAndSubreports()
        {
            Assert.Equal(new[] { "#[INVOICE]", "$[CUSTOMER]", "#[LINE]" }, CrystalReportController.GetTranslationKeyWordsInCrystal(Load()));
        }

        [Fact]
        public void CheckAndReplaceTranslationKeyWordsIfNeeded_TranslatesForTheLanguageOrByDefault()
        {
            var reportDocument = Load();
            var translations = new List<CrystalTranslationModel>
            {
                new CrystalTranslationModel { Keyword = "#[INVOICE]", DefaultTranslation = "Invoice", Lines = { new CrystalTranslationLine { LanguageCode = 9, Translation = "Faktura" } } },
                new CrystalTranslationModel { Keyword = "$[CUSTOMER]", DefaultTranslation = "Customer", Lines = { new CrystalTranslationLine { LanguageCode = 9, Translation = " " } } },
                new CrystalTranslationModel { Keyword = "#[LINE]", DefaultTranslation = "Line" }
            };

            // Language 9 has a Faktura line for #[INVOICE]; $[CUSTOMER] has only a blank line and
            // #[LINE] has none, so both must fall back to their defaults.
            CrystalReportController.CheckAndReplaceTranslationKeyWordsIfNeeded(reportDocument, translations, 9);

            Assert.Equal(new[] { "\"Faktura \" + {OINV.DocNum}", "\"Customer\"" }, reportDocument.DataDefinition.FormulaFields.Select(formula => formula.Text));
            // Text objects are translated too, and #[UNKNOWN], which has no translation model,
            // stays as written.
            Assert.Equal("Faktura Customer #[UNKNOWN]", ((TextObject)reportDocument.ReportDefinition.ReportObjects[0]).Text);
            Assert.Equal("\"Line\"", reportDocument.Subreports[0].DataDefinition.FormulaFields[0].Text);
            Assert.Equal("Line", ((TextObject)reportDocument.Subreports[0].ReportDefinition.ReportObjects[0]).Text);
        }

        [Fact]
        public void PreloadCrystalRuntime_LoadsTheShippedDummyReportInTheBackground()
        {
            var workingFolder = Environment.CurrentDirectory;
            // Moving the working folder to the temp folder checks that the dummy report is found
            // without relying on the current directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                CrystalReportController.PreloadCrystalRuntime();
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
            }

            // The preload runs in the background, so the test polls the stub's LastLoadedPath for
            // up to ten seconds instead of checking right away.
            Assert.True(SpinWait.SpinUntil(() => Path.GetFileName(ReportDocument.LastLoadedPath ?? "") == "DummyCrystalForAssemblyLoad.rpt", TimeSpan.FromSeconds(10)));
        }
    }
}
