/*
 * Prepares Crystal Reports documents to run against a given SQL Server or HANA database. It loads
 * a ReportDocument or accepts an existing one, then points the connections of the main report and
 * its subreports at the target, applies parameter values and can rewrite translation keywords in
 * formulas and text objects. The public entry points lead into two setup routines that run the
 * same steps in order: refresh, normalise credentials, set connections, set parameters, then set
 * per-table logon. Per-table logon sorts each table's source with GetTypeFromAttribute and
 * rewrites it with ApplyDatabaseDatasource and BuildConnectionString. The class has no fields;
 * documents it returns belong to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Elderix.Crystal.Model;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace Elderix.Crystal.Control
{
	/// <summary>
	/// Static and stateless; each method acts only on the ReportDocument or file path it is given.
	/// </summary>
	public static class CrystalReportController
	{
		/// <summary>
		/// Marks keywords of the form #[Name]. FindKeywords and ReplaceTranslationKeyword escape it
		/// with a backslash before it goes into a regex.
		/// </summary>
		private const string B1TranslationKeywordPrefix = "#";
		/// <summary>
		/// Marks keywords of the form $[Name]. The backslash added in the regex makes "$" a literal
		/// character instead of the end-of-input anchor.
		/// </summary>
		private const string DynamicSyntaxKeywordPrefix = "$";

		/// <summary>
		/// Checks the text in a report document for keyword translations and replaces any found keywords.
		/// </summary>
		/// <param name="reportDocument">The report document to evaluate.</param>
		/// <param name="allKeyWordsAndTranslations">A collection of keywords and their related translations</param>
		/// <param name="languageCode">The legacy language code of the currently logged in client</param>
		public static void CheckAndReplaceTranslationKeyWordsIfNeeded(ReportDocument reportDocument, List<CrystalTranslationModel> allKeyWordsAndTranslations, int? languageCode)
		{
			// Text in the main report is translated first; each direct subreport is then handled
			// the same way with the same list and language code.
			ReplaceCrystalText(reportDocument, allKeyWordsAndTranslations, languageCode);

			// Only subreports listed on the main document are visited, one level deep.
			foreach (ReportDocument subReport in reportDocument.Subreports)
			{
				ReplaceCrystalText(subReport, allKeyWordsAndTranslations, languageCode);
			}
		}

		/// <summary>
		/// Collects every "#[...]" and "$[...]" keyword found in formula texts of the main report
		/// and its direct subreports. All "#" hits come before "$" hits within each formula, and
		/// duplicates are kept, so a keyword used in three formulas appears three times. Text
		/// objects are not scanned here, although ReplaceCrystalText does translate them.
		/// </summary>
		public static List<string> GetTranslationKeyWordsInCrystal(ReportDocument reportDocument)
		{
			List<string> foundKeyWords = new List<string>();
			foreach (FormulaFieldDefinition theFormula in reportDocument.DataDefinition.FormulaFields)
			{
				// A null formula or null text is skipped instead of being passed to the regex.
				var formulaText = theFormula?.Text;
				if (formulaText != null)
				{
					foundKeyWords.AddRange(FindKeywords(B1TranslationKeywordPrefix, formulaText));
					foundKeyWords.AddRange(FindKeywords(DynamicSyntaxKeywordPrefix, formulaText));
				}
			}

			foreach (ReportDocument subReport in reportDocument.Subreports)
			{
				foreach (FormulaFieldDefinition theFormulaSubreport in subReport.DataDefinition.FormulaFields)
				{
					var formulaText = theFormulaSubreport?.Text;
					if (formulaText == null) continue;
					foundKeyWords.AddRange(FindKeywords(B1TranslationKeywordPrefix, formulaText));
					foundKeyWords.AddRange(FindKeywords(DynamicSyntaxKeywordPrefix, formulaText));
				}
			}

			return foundKeyWords;
		}

		/// <summary>
		/// Returns each match of the prefix followed by a bracketed name of ASCII letters and
		/// underscores only. For example "#[Customer_Name]" matches, but "#[Name1]" and "#[ ]" do
		/// not, because digits and spaces are outside the class. Matches come back in text order.
		/// </summary>
		private static List<string> FindKeywords(string keywordPrefix, string text)
		{
			List<string> occurences = new List<string>();
			string tranWord = "\\" + keywordPrefix + "\\[[A-Za-z_]+\\]";
			foreach (Match match in Regex.Matches(text, tranWord))
			{
				occurences.Add(match.Value);
			}

			return occurences;
		}

		/// <summary>
		/// Replaces each "prefix[Name]" in the text with its translation for the given language and
		/// returns the new string. Text that is null or empty is returned as it is.
		/// </summary>
		private static string ReplaceTranslationKeyword(string keywordPrefix, string textToCheck, List<CrystalTranslationModel> allKeyWordsAndTranslations, int? languageCode)
		{
			string tranWord = "\\" + keywordPrefix + "\\[[A-Za-z_]+\\]";

			if (string.IsNullOrEmpty(textToCheck)) return textToCheck;
			// A missing language code becomes -1, which is then used as an ordinary code in the
			// line lookup below.
			int langCode = -1;
			if (languageCode.HasValue) // Old code only assumes to handle integer.
			{
				langCode = languageCode.Value;
			}
			string translatedText = textToCheck;
			// Matches are taken from the original text, but replacements build up in
			// translatedText. A keyword that occurs twice is therefore replaced fully on its first
			// match, and its second match finds nothing left to replace.
			foreach (Match match in Regex.Matches(textToCheck, tranWord))
			{
				// Keywords are compared without regard to case, so "#[title]" finds an entry
				// stored as "#[TITLE]". SingleOrDefault throws if more than one entry matches, so
				// keywords must be unique apart from case.
				CrystalTranslationModel theResult = allKeyWordsAndTranslations.SingleOrDefault(x => x.Keyword.ToUpperInvariant() == match.Value.ToUpperInvariant());
				if (theResult == null)
				{
					// Keywords with no entry are left in the text unchanged.
					continue;
				}
				// A line is chosen only by exact language code, and SingleOrDefault throws if two
				// lines share that code.
				var theLine = theResult.Lines.SingleOrDefault(x => x.LanguageCode == langCode)?.Translation;
				// A line that is missing, empty or only whitespace falls back to the entry's
				// DefaultTranslation.
				string newText = !string.IsNullOrEmpty(theLine?.Trim()) ? theLine : theResult.DefaultTranslation;
				// string.Replace swaps every occurrence of this keyword in one pass and matches it
				// exactly as it appears in the text.
				translatedText = translatedText.Replace(match.Value, newText);
			}
			return translatedText;
		}

		/// <summary>
		/// Translates formula fields and text objects of a single report, without touching its
		/// subreports. Each text goes through the "#" pass and then the "$" pass on that result, so
		/// a "#" translation that itself contains "$[...]" is translated again in the second pass.
		/// </summary>
		private static void ReplaceCrystalText(ReportDocument reportDocument, List<CrystalTranslationModel> allKeyWordsAndTranslations, int? languageCode)
		{
			foreach (FormulaFieldDefinition theFormula in reportDocument.DataDefinition.FormulaFields)
			{
				var formulaText = theFormula?.Text;
				if (formulaText != null)
				{
					var b1TranslatedText = ReplaceTranslationKeyword(B1TranslationKeywordPrefix, formulaText, allKeyWordsAndTranslations, languageCode);
					// Text is assigned only when something changed, so formulas without keywords
					// are never written back.
					if (formulaText != b1TranslatedText)
					{
						theFormula.Text = b1TranslatedText;
					}

					var translatedText = ReplaceTranslationKeyword(DynamicSyntaxKeywordPrefix, b1TranslatedText, allKeyWordsAndTranslations, languageCode);
					// Compared with the original text, not the "#" result. A change made only by
					// the first pass is therefore written a second time with the same value.
					if (formulaText != translatedText)
					{
						theFormula.Text = translatedText;
					}
				}
			}

			foreach (ReportObject reportObject in reportDocument.ReportDefinition.ReportObjects)
			{
				if (reportObject == null) continue;
				// Only text objects carry editable text; fields, lines and other kinds are
				// skipped.
				if (reportObject.Kind != ReportObjectKind.TextObject) continue;
				var reportText = (reportObject as TextObject)?.Text;
				if (reportText != null)
				{
					var b1TranslatedText = ReplaceTranslationKeyword(B1TranslationKeywordPrefix, reportText, allKeyWordsAndTranslations, languageCode);
					if (reportText != b1TranslatedText)
					{
						((TextObject)reportObject).Text = b1TranslatedText;
					}

					var translatedText = ReplaceTranslationKeyword(DynamicSyntaxKeywordPrefix, b1TranslatedText, allKeyWordsAndTranslations, languageCode);
					if (reportText != translatedText)
					{
						((TextObject)reportObject).Text = translatedText;
					}
				}
			}
		}

		/// <summary>
		/// Loads the report from a file and prepares it without calling VerifyDatabase. The
		/// returned document is not disposed here, so the caller must dispose it.
		/// </summary>
		public static ReportDocument GetReportDocumentEx(string crystalReportPath, string server, string database, string databaseUsername, string databasePassword, bool useIntegratedSecurity, Dictionary<string, object> parameters, DatabaseSource databaseSource, bool setTableLogonInfo = true, bool throwExceptionOnMissingParameter = true)
		{
			var reportDocument = new ReportDocument();
			reportDocument.Load(crystalReportPath);

			return SetupReportDocumentNoVerifyDatabase(server, database, databaseUsername, databasePassword, useIntegratedSecurity, parameters, databaseSource, setTableLogonInfo, throwExceptionOnMissingParameter, reportDocument);
		}

		/// <summary>
		/// Same preparation as the path overload, applied to a document the caller has already
		/// loaded.
		/// </summary>
		public static ReportDocument GetReportDocumentEx(ReportDocument reportDocument, string server, string database, string databaseUsername, string databasePassword, bool useIntegratedSecurity, Dictionary<string, object> parameters, DatabaseSource databaseSource, bool setTableLogonInfo = true, bool throwExceptionOnMissingParameter = true)
		{
			return SetupReportDocumentNoVerifyDatabase(server, database, databaseUsername, databasePassword, useIntegratedSecurity, parameters, databaseSource, setTableLogonInfo, throwExceptionOnMissingParameter, reportDocument);
		}

		/// <summary>
		/// Setup for B1-type report.
		/// </summary>
		private static ReportDocument SetupReportDocumentNoVerifyDatabase(string server, string database, string databaseUsername, string databasePassword, bool useIntegratedSecurity, Dictionary<string, object> parameters, DatabaseSource databaseSource, bool setTableLogonInfo, bool throwExceptionOnMissingParameter, ReportDocument reportDocument)
		{
			// Refresh runs only when the report was saved with data, which discards that stored
			// data before new connections are set.
			if (reportDocument.HasSavedData)
			{
				reportDocument.Refresh();
			}

			// If we have specified integrated security, remove username/password
			if (databaseUsername == null || useIntegratedSecurity)
			{
				// With integrated security the credentials become empty, so the SetDatabaseLogon
				// check below fails and Windows authentication is used.
				databaseUsername = string.Empty;
			}

			if (databasePassword == null || useIntegratedSecurity)
			{
				databasePassword = string.Empty;
			}

			if (!useIntegratedSecurity && !string.IsNullOrEmpty(databaseUsername) && !string.IsNullOrEmpty(databasePassword))
			{
				reportDocument.SetDatabaseLogon(databaseUsername, databasePassword);
			}

			// The compatible OLE DB attributes are applied for every source except HANA.
			SetDataSourceForMainReport(reportDocument, server, database, databaseUsername, databasePassword, useIntegratedSecurity, databaseSource != DatabaseSource.Hana);
			SetDatasourcesForSubReports(reportDocument, server, database, databaseUsername, databasePassword, useIntegratedSecurity, databaseSource != DatabaseSource.Hana);

			// Parameters are set after the connections have been changed.
			SetParameters(reportDocument, parameters, throwExceptionOnMissingParameter);

			// Each table's logon is rewritten only when asked. A source other than MsSql or Hana
			// throws here, but only after connections and parameters have already been changed.
			if (setTableLogonInfo)
			{
				var dbLogonInfo = new DbLogonInfo(server, database, databaseUsername, databasePassword, useIntegratedSecurity);
				switch (databaseSource)
				{
					case DatabaseSource.MsSql:
						UpdateTableLogonInfo(dbLogonInfo, reportDocument, false);
						break;
					case DatabaseSource.Hana:
						UpdateTableLogonInfo(dbLogonInfo, reportDocument, true);
						break;
					default:
						throw new ArgumentOutOfRangeException(nameof(databaseSource));
				}
			}

			return reportDocument;
		}

		/// <summary>
		/// Convenience overload that keeps the default of throwing when a parameter name is not in
		/// the report.
		/// </summary>
		public static ReportDocument GetReportDocument(string crystalReportPath, string server, string database, string databaseUsername, string databasePassword, bool useIntegratedSecurity, bool setCompatibleConnectionAttributes, bool verifyDatabase, Dictionary<string, object> parameters, DatabaseSource databaseSource)
		{
			return GetReportDocument(crystalReportPath, server, database, databaseUsername, databasePassword, useIntegratedSecurity, setCompatibleConnectionAttributes, verifyDatabase, parameters, databaseSource, true);
		}

		/// <summary>
		/// Loads the report from a file and runs the verifying setup. The caller owns and must
		/// dispose the result.
		/// </summary>
		public static ReportDocument GetReportDocument(string crystalReportPath, string server, string database, string databaseUsername, string databasePassword, bool useIntegratedSecurity, bool setCompatibleConnectionAttributes, bool verifyDatabase, Dictionary<string, object> parameters, DatabaseSource databaseSource, bool throwExceptionOnMissingParameter)
		{

			var reportDocument = new ReportDocument();
			reportDocument.Load(crystalReportPath);

			return SetupReportDocument(server, database, databaseUsername, databasePassword, useIntegratedSecurity, setCompatibleConnectionAttributes, verifyDatabase, parameters, databaseSource, throwExceptionOnMissingParameter, reportDocument);

		}

		public static ReportDocument GetReportDocument(ReportDocument reportDocument, string server, string database, string databaseUsername, string databasePassword, bool useIntegratedSecurity, bool setCompatibleConnectionAttributes, bool verifyDatabase, Dictionary<string, object> parameters, DatabaseSource databaseSource, bool throwExceptionOnMissingParameter)
		{
			return SetupReportDocument(server, database, databaseUsername, databasePassword, useIntegratedSecurity, setCompatibleConnectionAttributes, verifyDatabase, parameters, databaseSource, throwExceptionOnMissingParameter, reportDocument);
		}

		/// <summary>
		/// Unlike the NoVerify setup, this one always refreshes and changes connections only when
		/// verifyDatabase is true and parameters is not null. Otherwise only parameters are
		/// applied, and with null parameters the document is returned with just the refresh and the
		/// logon.
		/// </summary>
		private static ReportDocument SetupReportDocument(string server, string database, string databaseUsername, string databasePassword, bool useIntegratedSecurity, bool setCompatibleConnectionAttributes, bool verifyDatabase, Dictionary<string, object> parameters, DatabaseSource databaseSource, bool throwExceptionOnMissingParameter, ReportDocument reportDocument)
		{
			// Refresh is called without a HasSavedData check, so any saved data is always
			// discarded.
			reportDocument.Refresh();

			// If we have specified integrated security, remove username/password
			if (databaseUsername == null || useIntegratedSecurity)
			{
				databaseUsername = string.Empty;
			}
			if (databasePassword == null || useIntegratedSecurity)
			{
				databasePassword = string.Empty;
			}

			//HANA doesn't seem to need these attributes, by intercepting the value here we can keep all other calls to setCompatibleConnectionAttributes with a common logic
			if (databaseSource == DatabaseSource.Hana)
			{
				// For HANA the flag is forced off here. Both the data source calls and the MsSql
				// table-logon branch below then skip the compatible attributes.
				setCompatibleConnectionAttributes = false;
			}

			if (!useIntegratedSecurity && !string.IsNullOrEmpty(databaseUsername) && !string.IsNullOrEmpty(databasePassword))
			{
				reportDocument.SetDatabaseLogon(databaseUsername, databasePassword);
			}

			// Connections, table logon and verification all run only in this branch. A caller that
			// sets verifyDatabase but passes null parameters gets none of them.
			if (verifyDatabase && parameters != null)
			{
				SetDataSourceForMainReport(reportDocument, server, database, databaseUsername, databasePassword, useIntegratedSecurity, setCompatibleConnectionAttributes);
				SetDatasourcesForSubReports(reportDocument, server, database, databaseUsername, databasePassword, useIntegratedSecurity, setCompatibleConnectionAttributes);

				SetParameters(reportDocument, parameters, throwExceptionOnMissingParameter);

				switch (databaseSource)
				{
					case DatabaseSource.MsSql:
						// For MsSql, table logon is rewritten only alongside the compatible
						// attributes. For HANA it is always rewritten.
						if (setCompatibleConnectionAttributes)
						{
							var logonInfo = new DbLogonInfo(server, database, databaseUsername, databasePassword, useIntegratedSecurity);
							UpdateTableLogonInfo(logonInfo, reportDocument, false);
						}
						break;
					case DatabaseSource.Hana:
						{
							var logonInfo = new DbLogonInfo(server, database, databaseUsername, databasePassword, useIntegratedSecurity);
							UpdateTableLogonInfo(logonInfo, reportDocument, true);
							break;
						}
					default:
						throw new ArgumentOutOfRangeException(nameof(databaseSource));
				}

				// VerifyDatabase runs after the connections, parameters and table logon have all
				// been set, so it checks the report against the new target.
				reportDocument.VerifyDatabase();
			}


			if (parameters != null)
			{
				// Parameters are applied here whenever they are given, so on the verifying path
				// they are set a second time after VerifyDatabase.
				SetParameters(reportDocument, parameters, throwExceptionOnMissingParameter);
			}

			return reportDocument;
		}

		/// <summary>
		/// Lists each parameter name in the report file, including entries whose ReportName is set,
		/// which the Ex variant leaves out. The document is disposed when the method returns, since
		/// only names are copied out.
		/// </summary>
		public static IEnumerable<string> GetNeededParameterNamesFromCrystalReportFile(string path)
		{
			var parameters = new List<string>();
			using (var reportDocument = new ReportDocument())
			{
				reportDocument.Load(path);

				for (var i = 0; i < reportDocument.ParameterFields.Count; i++)
				{
					parameters.Add(reportDocument.ParameterFields[i].Name);
				}

				return parameters;
			}
		}

		/// <summary>
		/// Like GetNeededParameterNamesFromCrystalReportFile, but it pairs each name with its value
		/// kind and keeps only parameters whose ReportName is empty.
		/// </summary>
		public static IEnumerable<CrystalParameter> GetNeededParameterNamesFromCrystalReportFileEx(string path)
		{
			var parameters = new List<CrystalParameter>();
			using (var reportDocument = new ReportDocument())
			{
				reportDocument.Load(path);

				for (var i = 0; i < reportDocument.ParameterFields.Count; i++)
				{
					ParameterField crystalparam = reportDocument.ParameterFields[i];
					var name = crystalparam.Name;
					var paramType = crystalparam.ParameterValueType;
					if (string.IsNullOrEmpty(crystalparam.ReportName)) //Not for subreports
					{
						parameters.Add(new CrystalParameter(name, paramType));
					}
				}

				return parameters;
			}
		}

		/// <summary>
		/// Overload that throws on a parameter name the report does not define.
		/// </summary>
		public static void SetParameters(ReportDocument reportDocument, Dictionary<string, object> parameters)
		{
			SetParameters(reportDocument, parameters, true);
		}

		/// <summary>
		/// Applies each dictionary entry by kind of value. Null is passed straight through. DBNull
		/// resets the parameter to its default values. A range or multiple-value wrapper is
		/// converted for Crystal. Any other non-empty value is set directly, with date parameters
		/// parsed first. A value whose ToString() is empty is skipped silently, even if the key is
		/// unknown.
		/// </summary>
		public static void SetParameters(ReportDocument reportDocument, Dictionary<string, object> parameters, bool throwExceptionOnMissingParamter)
		{
			if (parameters == null)
			{
				return;
			}

			foreach (var parameter in parameters)
			{
				if (parameter.Value == null)
				{
					reportDocument.SetParameterValue(parameter.Key, parameter.Value);
				}
				else if (parameter.Value is DBNull)
				{
					// Looked up by name on ParameterFields first; a missing key either throws or
					// leaves the entry unapplied.
					if (reportDocument.ParameterFields[parameter.Key] == null)
					{
						if (throwExceptionOnMissingParamter)
						{
							throw new ArgumentException($"Could not find parameter with key: [{parameter.Key}]");
						}
					}
					else
					{
						ParameterFieldDefinition fieldDefinition = reportDocument.DataDefinition.ParameterFields[parameter.Key];
						// Makes the parameter's defaults its current values, which is how DBNull
						// asks for "use the report default".
						fieldDefinition.ApplyCurrentValues(fieldDefinition.DefaultValues);
					}
				}
				else if (parameter.Value.ToString() != string.Empty)
				{
					var crystalReportParameter = reportDocument.ParameterFields[parameter.Key];
					if (crystalReportParameter == null)
					{
						if (throwExceptionOnMissingParamter)
						{
							throw new ArgumentException($"Could not find parameter with key: [{parameter.Key}]");
						}

						// With throwing turned off, an unknown key is skipped and the rest of the
						// entries are still applied.
						continue;
					}

					if (parameter.Value is CrystalReportRangeParameter)
					{
						var range = (CrystalReportRangeParameter)parameter.Value;
						var parameterRangeValue = new ParameterRangeValue
						{
							StartValue = range.StartValue,
							EndValue = range.EndValue
						};
						reportDocument.SetParameterValue(parameter.Key, parameterRangeValue);
					}
					else if (parameter.Value is CrystalReportMultipleParameter)
					{
						var multipleParameter = (CrystalReportMultipleParameter)parameter.Value;
						// The value list is copied to an array, because SetParameterValue takes a
						// set of discrete values as an array.
						reportDocument.SetParameterValue(parameter.Key, multipleParameter.Values.ToArray());
					}
					else
					{
						// Trying to handle date/dateTime valuetypes
						var parameterValueType = crystalReportParameter.ParameterValueType;
						if (parameterValueType == ParameterValueKind.DateParameter ||
							parameterValueType == ParameterValueKind.DateTimeParameter)
						{
							DateTime parsedDateTime;
							// Only the exact "yyyy-MM-dd" form with the invariant culture is
							// parsed, and the time part is left at midnight. Any other text, such
							// as one with a time part, fails here and is passed on as the original
							// value.
							var canParseDateTime = DateTime.TryParseExact(parameter.Value.ToString(),
								"yyyy-MM-dd",
								CultureInfo.InvariantCulture,
								DateTimeStyles.None,
								out parsedDateTime);

							if (canParseDateTime)
							{
								reportDocument.SetParameterValue(parameter.Key, parsedDateTime);
							}
							else
							{
								reportDocument.SetParameterValue(parameter.Key, parameter.Value);
							}
						}
						else
						{
							reportDocument.SetParameterValue(parameter.Key, parameter.Value);
						}
					}
				}
			}
		}

		/// <summary>
		/// For each connection of the main report, optionally replaces its attributes with the OLE
		/// DB set from GetConnectionAttributes, then sets server and database. Integrated security
		/// uses the Windows logon. Otherwise the username and password are set, but only when
		/// server and database are both non-empty.
		/// </summary>
		private static void SetDataSourceForMainReport(ReportDocument reportDocument, string server,
			string database, string username, string password, bool useIntegratedSecurity, bool setCompatibleConnectionAttributes)
		{
			foreach (IConnectionInfo connection in reportDocument.DataSourceConnections)
			{
				if (setCompatibleConnectionAttributes)
				{
					// Issues when renaming databases so we set the server and database attributes before the logon properties
					connection.Attributes.Collection = GetConnectionAttributes(connection);
				}

				if (useIntegratedSecurity)
				{
					connection.SetConnection(server, database, true);
				}
				else
				{
					// Integrated security is turned off even when server or database is empty and
					// the connection itself is not changed.
					connection.IntegratedSecurity = false;

					if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database))
					{
						connection.SetConnection(server, database, username, password);
					}
				}
			}
		}

		/// <summary>
		/// Same steps as SetDataSourceForMainReport, run on the connections of each direct
		/// subreport, flattened into one sequence.
		/// </summary>
		private static void SetDatasourcesForSubReports(ReportDocument reportDocument, string server,
			string database, string username, string password, bool useIntegratedSecurity, bool setCompatibleConnectionAttributes)
		{
			var connectionInfos = reportDocument
				.Subreports
				.Cast<ReportDocument>()
				.SelectMany(subreport => subreport.DataSourceConnections.Cast<IConnectionInfo>());

			foreach (var connection in connectionInfos)
			{
				if (setCompatibleConnectionAttributes)
				{
					// Issues when renaming databases so we set the server and database attributes before the logon properties
					connection.Attributes.Collection = GetConnectionAttributes(connection);
				}

				if (useIntegratedSecurity)
				{
					connection.SetConnection(server, database, true);
				}
				else
				{
					connection.IntegratedSecurity = false;

					if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database))
					{
						connection.SetConnection(server, database, username, password);
					}
				}
			}
		}

		/// <summary>
		/// Builds a new attribute set for an OLE DB (ADO) connection. It reads a few values from
		/// the connection's existing logon properties and fills in fixed defaults for any that are
		/// missing or empty. Data Source and Initial Catalog are left empty, so the SetConnection
		/// call that follows supplies server and database.
		/// </summary>
		private static NameValuePairs2 GetConnectionAttributes(IConnectionInfo connection)
		{
			var autoTranslate = string.Empty;
			var connectTimeout = string.Empty;
			var generalTimeout = string.Empty;
			var localeIdentifier = string.Empty;
			var useColumnCollation = string.Empty;
			var useDSNDefaultProperties = string.Empty;
			var useEncryptionForData = string.Empty;

			// Get B1 connection attributes
			foreach (NameValuePair2 nameValue in connection.Attributes.Collection)
			{
				if (nameValue.Name.ToString() == "QE_LogonProperties")
				{
					foreach (NameValuePair2 logonProperty in ((DbConnectionAttributes)nameValue.Value).Collection)
					{
						switch (logonProperty.Name.ToString())
						{
							case "Provider":
								// This overwrites Provider in the connection's existing logon
								// properties. The returned set also fixes Provider to the same
								// value.
								logonProperty.Value = "SQLOLEDB";
								break;
							case "Auto Translate":
								autoTranslate = logonProperty.Value.ToString();
								break;
							case "Connect Timeout":
								connectTimeout = logonProperty.Value.ToString();
								break;
							case "General Timeout":
								generalTimeout = logonProperty.Value.ToString();
								break;
							case "Locale Identifier":
								localeIdentifier = logonProperty.Value.ToString();
								break;
							case "Tag with column collation when possible":
								useColumnCollation = logonProperty.Value.ToString();
								break;
							case "Use DSN Default Properties":
								useDSNDefaultProperties = logonProperty.Value.ToString();
								break;
							case "Use Encryption for Data":
								useEncryptionForData = logonProperty.Value.ToString();
								break;
						}
					}
				}
			}

			var nvp = new NameValuePairs2 {
				new NameValuePair2("Database DLL", "crdb_ado.dll"),
				new NameValuePair2("QE_DatabaseName", string.Empty),
				new NameValuePair2("QE_DatabaseType", "OLE DB (ADO)")
			};

			var attribs = new DbConnectionAttributes();

			var collection = attribs.Collection;
			collection.Add(new NameValuePair2("Provider", "SQLOLEDB"));
			// For each optional property, a non-empty value read from the connection is kept and
			// otherwise the literal default shown is used.
			collection.Add(!string.IsNullOrEmpty(autoTranslate) ? new NameValuePair2("Auto Translate", autoTranslate) : new NameValuePair2("Auto Translate", "-1"));
			collection.Add(!string.IsNullOrEmpty(connectTimeout) ? new NameValuePair2("Connect Timeout", connectTimeout) : new NameValuePair2("Connect Timeout", "15"));
			collection.Add(new NameValuePair2("Data Source", string.Empty));
			collection.Add(!string.IsNullOrEmpty(generalTimeout) ? new NameValuePair2("General Timeout", generalTimeout) : new NameValuePair2("General Timeout", "0"));
			collection.Add(new NameValuePair2("Initial Catalog", string.Empty));
			collection.Add(new NameValuePair2("Integrated Security", "FALSE"));
			collection.Add(!string.IsNullOrEmpty(localeIdentifier) ? new NameValuePair2("Locale Identifier", localeIdentifier) : new NameValuePair2("Locale Identifier", "1030"));
			collection.Add(new NameValuePair2("OLE DB Services", "-5"));
			collection.Add(!string.IsNullOrEmpty(useColumnCollation) ? new NameValuePair2("Tag with column collation when possible", useColumnCollation) : new NameValuePair2("Tag with column collation when possible", "0"));
			collection.Add(!string.IsNullOrEmpty(useDSNDefaultProperties) ? new NameValuePair2("Use DSN Default Properties", useDSNDefaultProperties) : new NameValuePair2("Use DSN Default Properties", "false"));
			collection.Add(!string.IsNullOrEmpty(useEncryptionForData) ? new NameValuePair2("Use Encryption for Data", useEncryptionForData) : new NameValuePair2("Use Encryption for Data", "0"));

			nvp.Add(new NameValuePair2("QE_LogonProperties", attribs));
			nvp.Add(new NameValuePair2("QE_ServerDescription", "."));
			nvp.Add(new NameValuePair2("QE_SQLDB", "true"));
			nvp.Add(new NameValuePair2("SSO Enabled", "false"));

			return nvp;
		}

		public static void PreloadCrystalRuntime()
		{
			// Including a dummy rpt file (which is compatible with all SAP versions) that we load asynchronously when the add-on starts.
			// Otherwise there is an exception loading the Crystal runtime assemblies on opening reports in later versions of .NET runtime.
			if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DummyCrystalForAssemblyLoad.rpt")))
			{
				Task.Factory.StartNew(
					() =>
					{
						try
						{
							var dummyRpt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DummyCrystalForAssemblyLoad.rpt");
							using (var document = new ReportDocument()) document.Load(dummyRpt);
						}
						catch
						{
							// intentionally left blank, this is best effort
						}
					},
					TaskCreationOptions.LongRunning);
			}
		}

		/// <summary>
		/// Rewrites the logon of each table in the main report whose source GetTypeFromAttribute
		/// recognises. Unknown sources are left alone even when forceSapHana is set, because the
		/// support check runs before the override.
		/// </summary>
		private static void UpdateTableLogonInfo(DbLogonInfo logOnInfo, ReportDocument document, bool forceSapHana)
		{
			var i = -1;
			foreach (Table table in document.Database.Tables)
			{
				// The index grows for every table, skipped ones included, so Tables[i] is always
				// the table from the current loop step.
				i++;
				var sourceType = GetTypeFromAttribute(table.LogOnInfo.ConnectionInfo.Attributes);
				if (!IsSupportedDatabase(sourceType))
					continue;

				if (forceSapHana)
				{
					sourceType = B1CrystalReportsSourceType.Saphana;
				}

				// A clone is edited and then applied with ApplyLogOnInfo, instead of changing
				// table.LogOnInfo in place.
				var tableLogonInfo = (TableLogOnInfo)table.LogOnInfo.Clone();
				ApplyDatabaseDatasource(tableLogonInfo, sourceType, logOnInfo);
				document.Database.Tables[i].ApplyLogOnInfo(tableLogonInfo);
			}
		}

		private static bool IsSupportedDatabase(B1CrystalReportsSourceType sourceType)
		{
			return (sourceType == B1CrystalReportsSourceType.Oledb ||
						sourceType == B1CrystalReportsSourceType.Odbc ||
						sourceType == B1CrystalReportsSourceType.Sapb1Connection ||
						sourceType == B1CrystalReportsSourceType.Saphana);
		}

		/// <summary>
		/// Fills a table's connection info for HANA or for the OLE DB branch. For HANA it also
		/// stores the built ODBC string as QE_ServerDescription and as the logon "Connection
		/// String". The other branch sets Provider first and stores the SQLOLEDB string. Both
		/// branches end by setting the same Locale Identifier.
		/// </summary>
		private static void ApplyDatabaseDatasource(TableLogOnInfo tableLogonInfo, B1CrystalReportsSourceType sourceType, DbLogonInfo logonInfo)
		{
			if (sourceType == B1CrystalReportsSourceType.Saphana)
			{
				tableLogonInfo.ConnectionInfo.ServerName = logonInfo.Server;
				tableLogonInfo.ConnectionInfo.DatabaseName = logonInfo.Database;
				tableLogonInfo.ConnectionInfo.UserID = logonInfo.DatabaseUsername;
				tableLogonInfo.ConnectionInfo.Password = logonInfo.DatabasePassword;
				tableLogonInfo.ConnectionInfo.IntegratedSecurity = logonInfo.IntegratedSecurity;
				tableLogonInfo.ConnectionInfo.Attributes.Collection.Set("QE_ServerDescription", BuildConnectionString(logonInfo, true));
				((DbConnectionAttributes)tableLogonInfo.ConnectionInfo.Attributes.Collection.LookupNameValuePair("QE_LogonProperties").Value).Collection.Set("Connection String", BuildConnectionString(logonInfo, true));
				tableLogonInfo.ConnectionInfo.AllowCustomConnection = true;
			}
			else
			{
				tableLogonInfo.ConnectionInfo.LogonProperties.Set("Provider", "SQLOLEDB");
				tableLogonInfo.ConnectionInfo.AllowCustomConnection = true;
				tableLogonInfo.ConnectionInfo.ServerName = logonInfo.Server;
				tableLogonInfo.ConnectionInfo.IntegratedSecurity = logonInfo.IntegratedSecurity;
				tableLogonInfo.ConnectionInfo.DatabaseName = logonInfo.Database;
				tableLogonInfo.ConnectionInfo.UserID = logonInfo.DatabaseUsername;
				tableLogonInfo.ConnectionInfo.Password = logonInfo.DatabasePassword;
				((DbConnectionAttributes)tableLogonInfo.ConnectionInfo.Attributes.Collection.LookupNameValuePair("QE_LogonProperties").Value).Collection.Set("Connection String", BuildConnectionString(logonInfo, false));
			}
			tableLogonInfo.ConnectionInfo.LogonProperties.Set("Locale Identifier", "1033");
		}

		/// <summary>
		/// Returns an ODBC-style string for HANA, or a SQLOLEDB string that uses either a trusted
		/// connection or user and password. For example, a HANA server "TENANT@host:30015" becomes
		/// SERVERNODE=host:30015 plus DATABASENAME=TENANT, while "host:30015" alone gives only
		/// SERVERNODE.
		/// </summary>
		private static string BuildConnectionString(DbLogonInfo logOnInfo, bool isHana)
		{
			if (isHana)
			{
				var server = logOnInfo.Server;
				string localDbName = null;

				// Take only the host name
				int positionDbNameSeparator = logOnInfo.Server.IndexOf("@", StringComparison.InvariantCulture);

				//WA for multitenant connection; look up for the '@' char which separates the database name from the hanna server.
				//There are situations that we need a databse instance in the server, this workaround allows us to disable this separator in the server itself
				//All IT team has to do is create a txt file named 'DISABLE_SERVER_INSTANCE_SPLIT.txt' in the b1s_share/crystal folder
				if (positionDbNameSeparator != -1 && logOnInfo.Server.Length > positionDbNameSeparator &&
					 !File.Exists("DISABLE_SERVER_INSTANCE_SPLIT.txt"))
				{
					// Everything after the first "@" becomes the server node and everything before
					// it becomes the database name. The split is skipped when the marker file
					// exists in the process's current directory, since the path given is relative.
					server = logOnInfo.Server.Substring(positionDbNameSeparator + 1);
					localDbName = logOnInfo.Server.Substring(0, positionDbNameSeparator);
				}

				var stringBuilder = new StringBuilder();
				// The driver name follows the process bitness: 8-byte pointers mean a 64-bit
				// process and select the name without the "32" suffix.
				stringBuilder.Append((IntPtr.Size == 8) ? "DRIVER={B1CRHPROXY}" : "DRIVER={B1CRHPROXY32}");
				stringBuilder.AppendFormat(";UID={0}", logOnInfo.DatabaseUsername);
				stringBuilder.AppendFormat(";PWD={0}", logOnInfo.DatabasePassword);
				stringBuilder.AppendFormat(";SERVERNODE={0}", server);
				// The database name appears in quotes under both DATABASE and CS.
				stringBuilder.AppendFormat(";DATABASE=\"{0}\"", logOnInfo.Database);
				stringBuilder.AppendFormat(";CS=\"{0}\"", logOnInfo.Database);
				if (!string.IsNullOrEmpty(localDbName)) stringBuilder.AppendFormat(";DATABASENAME=" + localDbName);

				return stringBuilder.ToString();
			}

			// The doubled braces in the interpolated strings produce literal "{SQLOLEDB}".
			return logOnInfo.IntegratedSecurity ?
				 $"Driver={{SQLOLEDB}};Server={logOnInfo.Server};Database={logOnInfo.Database};Trusted_Connection=yes;" :
				 $"Driver={{SQLOLEDB}};Server={logOnInfo.Server};Database={logOnInfo.Database};Uid={logOnInfo.DatabaseUsername};Pwd={logOnInfo.DatabasePassword};";
		}

		/// <summary>
		/// Return the type of Cyrstal Reports data source.
		/// Behavior-wise, it replicates the one used on Crystal Feature Manager.
		/// </summary>
		/// <param name="attributes">The collection of attributes of the technical datasource</param>
		/// <returns>The type of data source. If none of the known sources can be identified, then Unknown type.</returns>
		private static B1CrystalReportsSourceType GetTypeFromAttribute(DbConnectionAttributes attributes)
		{
			// Sorts a connection by QE_DatabaseType, checked in this order: empty, then OLE DB,
			// ODBC or SAP Business One. An empty type counts as a B1 connection only if the
			// Database DLL is crdb_b1.dll, compared without regard to case. ODBC is split into
			// HANA or plain ODBC by the driver in its connection string. Anything else is Unknown,
			// which UpdateTableLogonInfo skips.
			var result = B1CrystalReportsSourceType.Unknown;

			// Verify type of database connection
			var dbType = attributes.Collection.Lookup("QE_DatabaseType").ToString();
			if (dbType.Trim().Length == 0)
			{
				// Verify if database is created by using crdb_b1.dll
				if (attributes.Collection.Lookup("Database DLL").ToString().ToLower() == "crdb_b1.dll")
				{
					// SBO connection
					result = B1CrystalReportsSourceType.Sapb1Connection;
				}
			}
			else
			{
				// Contains is used instead of equality, so a type text that includes any of these
				// phrases is accepted.
				if (dbType.Contains("OLE DB (ADO)"))
				{
					// OLE DB Connection
					result = B1CrystalReportsSourceType.Oledb;
				}
				else if (dbType.Contains("ODBC (RDO)"))
				{
					// ODBC Connection
					result = !IsSapHanaConnection(attributes)
						? B1CrystalReportsSourceType.Odbc
						: B1CrystalReportsSourceType.Saphana;
				}
				else if (dbType.Contains("SAP Business One"))
				{
					result = B1CrystalReportsSourceType.Sapb1Connection;
				}
			}
			return result;
		}

		/// <summary>
		/// True only for an exact, case-sensitive match on one of four driver names; "hdbodbc" in
		/// lower case would not match.
		/// </summary>
		private static bool IsSapHanaConnection(DbConnectionAttributes attributes)
		{
			string driverType = GetDriverTypeConnection(attributes);
			return string.CompareOrdinal(driverType, "HDBODBC32") == 0 ||
					 string.CompareOrdinal(driverType, "HDBODBC") == 0 ||
					 string.CompareOrdinal(driverType, "B1CRHPROXY32") == 0 ||
					 string.CompareOrdinal(driverType, "B1CRHPROXY") == 0;
		}

		/// <summary>
		/// Obtains the driver type used to establish the connection to a database.
		/// </summary>
		/// <param name="attributes">Connection attributes object.</param>
		/// <returns>A <c>Driver</c> using the DB connection.</returns>
		private static string GetDriverTypeConnection(DbConnectionAttributes attributes)
		{
			// Pulls the driver name from between the braces of "DRIVER={...}" in the logon
			// "Connection String". It returns an empty string when the attributes, the logon
			// properties or the match are missing. For example "DRIVER={B1CRHPROXY32};UID=x"
			// yields "B1CRHPROXY32".
			if (attributes == null)
				return string.Empty;

			var driverType = string.Empty;

			// retrieve the connection information using specific attributes
			if (attributes.Collection.ContainsKey("QE_LogonProperties"))
			{
				var logonProperties = (DbConnectionAttributes)attributes.Collection.LookupNameValuePair("QE_LogonProperties").Value;
				if (logonProperties != null && logonProperties.Collection.ContainsKey("Connection String"))
				{
					var connectionString = logonProperties.Collection.Lookup("Connection String").ToString();

					// implemented a regex to get the driver from the connection string
					var regex = new Regex("DRIVER=\\{[B]?[1]?[a-zA-Z]*[0-9]*\\}");
					if (regex.IsMatch(connectionString))
					{
						var driver = regex.Match(connectionString).Value;
						var opening = driver.IndexOf("{", StringComparison.Ordinal);
						var ending = driver.IndexOf("}", StringComparison.Ordinal);
						if (ending > opening && opening >= 0)
							driverType = driver.Substring(opening + 1, ending - opening - 1);
					}
				}
			}

			return driverType;
		}

		/// <summary>
		/// Source kinds seen by the table-logon code. Values are explicit, and this class only
		/// compares them for equality.
		/// </summary>
		private enum B1CrystalReportsSourceType
		{
			Sapb1Connection = 2,
			Odbc = 3,
			Oledb = 4,
			Saphana = 5,
			Unknown = 100,
		}
	}
}
