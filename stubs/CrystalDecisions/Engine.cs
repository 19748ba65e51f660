// Stand-in for SAP's Crystal Reports runtime (CrystalDecisions.CrystalReports.Engine): only the members that Elderix.Crystal calls.
// A report file is a small XML description of its own (Report, Formula, Text, Parameter, Table, Subreport); a real .rpt does not load.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    /// <summary>
    /// The runtime's ReportDocument has no LastLoadedPath; this stub adds it and sets it only after
    /// a Load has been read, so tests can see which file a background preload opened.
    /// </summary>
    public class ReportDocument : IDisposable
    {
        private string name = string.Empty;

        /// <summary>The path of the last report file loaded in this process.</summary>
        public static string LastLoadedPath { get; private set; }

        public bool HasSavedData { get; private set; }
        public List<ReportDocument> Subreports { get; } = new List<ReportDocument>();
        public DataDefinition DataDefinition { get; } = new DataDefinition();
        public ReportDefinition ReportDefinition { get; } = new ReportDefinition();
        public Database Database { get; } = new Database();
        public ParameterFields ParameterFields { get; } = new ParameterFields();
        public IEnumerable<IConnectionInfo> DataSourceConnections => Database.Tables.Select(table => table.LogOnInfo.ConnectionInfo).ToList();

        public void Load(string filename)
        {
            Read(XElement.Load(filename));
            LastLoadedPath = filename;
        }

        public void Refresh()
        {
            HasSavedData = false;
            foreach (var parameter in ParameterFields)
            {
                parameter.CurrentValues = new ParameterValues();
            }
        }

        public void SetDatabaseLogon(string user, string password)
        {
            foreach (var connection in AllConnections())
            {
                connection.UserID = user;
                connection.Password = password;
            }
        }

        /// <summary>
        /// The stub stores the plain value, or each element of an array, directly in CurrentValues,
        /// whereas the runtime holds ParameterDiscreteValue objects there.
        /// </summary>
        public void SetParameterValue(string name, object value)
        {
            var parameter = ParameterFields[name] ?? throw new ArgumentException($"Invalid parameter name: {name}");
            var values = new ParameterValues();
            if (value is Array array)
            {
                values.AddRange(array.Cast<object>());
            }
            else
            {
                values.Add(value);
            }
            parameter.CurrentValues = values;
        }

        /// <summary>
        /// Only checks that each table of the report and its subreports has a server and database
        /// name and connects to nothing, unlike the runtime, which logs on to verify.
        /// </summary>
        public void VerifyDatabase()
        {
            if (AllConnections().Any(connection => string.IsNullOrEmpty(connection.ServerName) || string.IsNullOrEmpty(connection.DatabaseName)))
            {
                throw new InvalidOperationException("Logon failed.");
            }
        }

        /// <summary>
        /// Releases nothing, unlike the runtime, whose Dispose frees the loaded report's engine
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }

        private IEnumerable<ConnectionInfo> AllConnections()
        {
            return Database.Tables.Concat(Subreports.SelectMany(subreport => subreport.Database.Tables)).Select(table => table.LogOnInfo.ConnectionInfo);
        }

        private static NameValuePair2 Pair(XElement element) => new NameValuePair2((string)element.Attribute("Name"), (string)element.Attribute("Value"));

        private void Read(XElement report)
        {
            HasSavedData = (bool?)report.Attribute("HasSavedData") ?? false;
            foreach (var element in report.Elements("Formula"))
            {
                DataDefinition.FormulaFields.Add(new FormulaFieldDefinition { Name = (string)element.Attribute("Name"), Text = element.Value });
            }

            foreach (var element in report.Elements("Text"))
            {
                ReportDefinition.ReportObjects.Add(new TextObject { Text = element.Value });
            }

            foreach (var element in report.Elements("Parameter"))
            {
                var parameter = new ParameterFieldDefinition
                {
                    Name = (string)element.Attribute("Name"),
                    ParameterValueType = (ParameterValueKind)Enum.Parse(typeof(ParameterValueKind), (string)element.Attribute("Type")),
                    ReportName = name
                };
                if (element.Attribute("Default") != null)
                {
                    parameter.DefaultValues.Add((string)element.Attribute("Default"));
                }
                DataDefinition.ParameterFields[parameter.Name] = parameter;
                ParameterFields.Add(parameter);
            }

            foreach (var element in report.Elements("Table"))
            {
                var logonProperties = new DbConnectionAttributes();
                logonProperties.Collection.AddRange(element.Elements("LogonProperty").Select(Pair).ToList());
                var connection = new ConnectionInfo();
                connection.Attributes.Collection.AddRange(element.Elements("Attribute").Select(Pair).ToList());
                connection.Attributes.Collection.Add(new NameValuePair2("QE_LogonProperties", logonProperties));
                Database.Tables.Add(new Table { Name = (string)element.Attribute("Name"), LogOnInfo = new TableLogOnInfo { ConnectionInfo = connection } });
            }

            foreach (var element in report.Elements("Subreport"))
            {
                var subreport = new ReportDocument { name = (string)element.Attribute("Name") };
                subreport.Read(element);
                Subreports.Add(subreport);
                ParameterFields.AddRange(subreport.ParameterFields);
            }
        }
    }

    public class DataDefinition
    {
        public List<FormulaFieldDefinition> FormulaFields { get; } = new List<FormulaFieldDefinition>();
        public Dictionary<string, ParameterFieldDefinition> ParameterFields { get; } = new Dictionary<string, ParameterFieldDefinition>();
    }

    public class FormulaFieldDefinition
    {
        public string Name { get; internal set; }
        public string Text { get; set; }
    }

    public class ParameterFieldDefinition : ParameterField
    {
        public void ApplyCurrentValues(ParameterValues values)
        {
            CurrentValues = values;
        }
    }

    public class ReportDefinition
    {
        public List<ReportObject> ReportObjects { get; } = new List<ReportObject>();
    }

    public abstract class ReportObject
    {
        public abstract ReportObjectKind Kind { get; }
    }

    public class TextObject : ReportObject
    {
        public override ReportObjectKind Kind => ReportObjectKind.TextObject;
        public string Text { get; set; }
    }

    public class Database
    {
        public List<Table> Tables { get; } = new List<Table>();
    }

    public class Table
    {
        public string Name { get; internal set; }
        public TableLogOnInfo LogOnInfo { get; internal set; }

        public void ApplyLogOnInfo(TableLogOnInfo logOnInfo)
        {
            LogOnInfo = logOnInfo;
        }
    }
}
