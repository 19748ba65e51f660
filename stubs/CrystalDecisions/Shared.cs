// Stand-in for SAP's Crystal Reports runtime (CrystalDecisions.Shared): only the members that Elderix.Crystal calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CrystalDecisions.Shared
{
    /// <summary>
    /// Lacks the CurrencyParameter and TimeParameter kinds that the runtime's ParameterValueKind
    /// has.
    /// </summary>
    public enum ParameterValueKind
    {
        NumberParameter,
        BooleanParameter,
        DateParameter,
        StringParameter,
        DateTimeParameter
    }

    /// <summary>
    /// Holds only TextObject, unlike the runtime's enum, which has many report object kinds.
    /// </summary>
    public enum ReportObjectKind
    {
        TextObject
    }

    public class ParameterRangeValue
    {
        public object StartValue { get; set; }
        public object EndValue { get; set; }
    }

    /// <summary>
    /// A plain list of objects here, whereas the runtime's ParameterValues holds ParameterValue
    /// items such as discrete and range values; this stub's ParameterRangeValue derives from
    /// nothing.
    /// </summary>
    public class ParameterValues : List<object>
    {
    }

    public class ParameterField
    {
        public string Name { get; internal set; }
        public ParameterValueKind ParameterValueType { get; internal set; }
        public string ReportName { get; internal set; }
        public ParameterValues DefaultValues { get; } = new ParameterValues();
        public ParameterValues CurrentValues { get; internal set; } = new ParameterValues();
    }

    public class ParameterFields : List<ParameterField>
    {
        public ParameterField this[string name] => Find(parameter => parameter.Name == name && parameter.ReportName == string.Empty);
    }

    public class NameValuePair2
    {
        public NameValuePair2(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }

    public class NameValuePairs2 : ArrayList
    {
        public NameValuePair2 LookupNameValuePair(string name) => this.Cast<NameValuePair2>().FirstOrDefault(pair => pair.Name == name);

        public object Lookup(string name) => LookupNameValuePair(name)?.Value;

        public bool ContainsKey(string name) => LookupNameValuePair(name) != null;

        public void Set(string name, object value)
        {
            var pair = LookupNameValuePair(name);
            if (pair == null)
            {
                Add(new NameValuePair2(name, value));
            }
            else
            {
                pair.Value = value;
            }
        }
    }

    public class DbConnectionAttributes
    {
        public NameValuePairs2 Collection { get; set; } = new NameValuePairs2();

        internal DbConnectionAttributes Copy()
        {
            var copy = new DbConnectionAttributes();
            foreach (NameValuePair2 pair in Collection)
            {
                copy.Collection.Add(new NameValuePair2(pair.Name, (pair.Value as DbConnectionAttributes)?.Copy() ?? pair.Value));
            }
            return copy;
        }
    }

    public interface IConnectionInfo
    {
        DbConnectionAttributes Attributes { get; }
        bool IntegratedSecurity { get; set; }
        void SetConnection(string server, string database, bool integratedSecurity);
        void SetConnection(string server, string database, string user, string password);
    }

    public class ConnectionInfo : IConnectionInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public bool IntegratedSecurity { get; set; }
        public bool AllowCustomConnection { get; set; }
        public DbConnectionAttributes Attributes { get; set; } = new DbConnectionAttributes();
        public NameValuePairs2 LogonProperties => ((DbConnectionAttributes)Attributes.Collection.Lookup("QE_LogonProperties")).Collection;

        public void SetConnection(string server, string database, bool integratedSecurity)
        {
            ServerName = server;
            DatabaseName = database;
            IntegratedSecurity = integratedSecurity;
        }

        public void SetConnection(string server, string database, string user, string password)
        {
            ServerName = server;
            DatabaseName = database;
            UserID = user;
            Password = password;
        }

        internal ConnectionInfo Copy()
        {
            var copy = (ConnectionInfo)MemberwiseClone();
            copy.Attributes = Attributes.Copy();
            return copy;
        }
    }

    public class TableLogOnInfo
    {
        public ConnectionInfo ConnectionInfo { get; set; }

        public object Clone() => new TableLogOnInfo { ConnectionInfo = ConnectionInfo.Copy() };
    }
}
