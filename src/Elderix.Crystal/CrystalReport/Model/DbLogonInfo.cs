/*
 * Read-only bundle of a database server, database name, user, password and integrated-security
 * flag, each set once through the constructor.
 */
namespace Elderix.Crystal.Model
{
    public class DbLogonInfo
    {
        public DbLogonInfo(string server, string database, string databaseUsername, string databasePassword, bool integratedSecurity)
        {
            Server = server;
            Database = database;
            DatabaseUsername = databaseUsername;
            DatabasePassword = databasePassword;
            IntegratedSecurity = integratedSecurity;
        }

        public string Server { get; }
        public string Database { get; }
        public string DatabaseUsername { get; }
        public string DatabasePassword { get; }
        public bool IntegratedSecurity { get; }
    }
}
