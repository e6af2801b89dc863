// Stand-in for the OLE DB provider (sqloledb) and SQL Server, compiled in off Windows only (see README.md).
// A server is a folder, the connection string's Data Source; each database is the SQLite file
// <Initial Catalog>.db in it, with master.db and msdb.db of the same folder attached as master and msdb.
// Credentials and the other keywords are accepted and not checked.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        // OBJECTPROPERTY: category bit 2 marks what Microsoft ships; status bits 0x20000000 and 0x40000000
        // record ANSI_NULLS and QUOTED_IDENTIFIER as they were when the object was created.
        private static readonly Dictionary<string, string> objectProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "IsMSShipped", "category & 2" },
            { "IsAnsiNullsOn", "status & 536870912" },
            { "ExecIsAnsiNullsOn", "status & 536870912" },
            { "IsQuotedIdentOn", "status & 1073741824" },
            { "ExecIsQuotedIdentOn", "status & 1073741824" },
        };

        private readonly string folder;
        private readonly string database;

        static OleDbConnection()
        {
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
        }

        public OleDbConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            folder = (string)builder["Data Source"];
            database = (string)builder["Initial Catalog"];
        }

        internal SqliteConnection Sqlite { get; private set; }

        /// <summary>
        /// Calling Open a second time opens a new SQLite connection over the previous one;
        /// OleDbConnection throws when it is already open.
        /// </summary>
        public void Open()
        {
            string file = Path.Combine(folder, database + ".db");
            if (!File.Exists(file))
            {
                throw new OleDbException("Cannot open database \"" + database + "\" requested by the login. The login failed. (" + Path.GetFullPath(file) + ")");
            }
            try
            {
                // The file is opened read-only, so any statement that writes fails here, unlike on
                // SQL Server.
                Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                Sqlite.Open();
                foreach (string server in new[] { "master", "msdb" })
                {
                    using (var attach = new SqliteCommand("ATTACH DATABASE $file AS " + server, Sqlite))
                    {
                        attach.Parameters.AddWithValue("$file", Path.Combine(folder, server + ".db"));
                        attach.ExecuteNonQuery();
                    }
                }
                RegisterBuiltIns();
            }
            catch (SqliteException ex)
            {
                throw new OleDbException(ex.Message);
            }
        }

        // SQL Server's default collation: case-insensitive and blind to trailing spaces.
        // The catalog scripts declare their text columns COLLATE NOCASE, which this replaces.
        private static int CompareText(string x, string y)
        {
            return string.CompareOrdinal(x.TrimEnd(' ').ToUpperInvariant(), y.TrimEnd(' ').ToUpperInvariant());
        }

        // SQL Server's built-ins that the queries call, computed from the catalog tables.
        private void RegisterBuiltIns()
        {
            Sqlite.CreateCollation("NOCASE", CompareText);
            var users = Load("select uid, name from sysusers");
            var schemas = Load("select schema_id, name from sys_schemas");
            var owners = Load("select id, uid from sysobjects");
            // object_id takes a name of msdb too, which the rewrite of "msdb.dbo." leaves as "msdb.<name>"
            var objectIds = Load("select name, id from sysobjects union all select 'msdb.' || name, id from msdb.sysobjects");
            var descending = Load("select id || ',' || indid || ',' || keyno, isdescending from sysindexkeys");
            var databaseIds = Load("select name, dbid from master.sysdatabases");
            var collations = Load("select name, collation from master.sysdatabases");
            var servers = Load("select srvid, srvname from master.sysservers");
            var properties = objectProperties.ToDictionary(p => p.Key, p => Load("select id, (" + p.Value + ") <> 0 from sysobjects"), StringComparer.OrdinalIgnoreCase);

            Sqlite.CreateFunction("SERVERNAME", () => Find(servers, 0));
            Sqlite.CreateFunction("DB_ID", () => Find(databaseIds, database));
            Sqlite.CreateFunction("DatabasePropertyEx", (string name, string property) => property.Equals("Collation", StringComparison.OrdinalIgnoreCase) ? Find(collations, name) : null);
            Sqlite.CreateFunction("serverproperty", (string property) => property.Equals("Collation", StringComparison.OrdinalIgnoreCase) ? Find(collations, "master") : null);
            Sqlite.CreateFunction("OBJECTPROPERTY", (long id, string property) => Find(properties[property], id));
            Sqlite.CreateFunction("user_name", (long? uid) => Find(users, uid));
            Sqlite.CreateFunction("schema_name", (long? schemaId) => Find(schemas, schemaId));
            Sqlite.CreateFunction("OBJECT_SCHEMA_NAME", (long id, long? databaseId) => Find(schemas, Find(owners, id)));
            Sqlite.CreateFunction("INDEXKEY_PROPERTY", (long id, long indid, long keyId, string property) => Find(descending, id + "," + indid + "," + keyId));
            Sqlite.CreateFunction("object_id", (string name) => Find(objectIds, name));
        }

        private Dictionary<string, object> Load(string sql)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (var command = new SqliteCommand(sql, Sqlite))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    values[Convert.ToString(reader.GetValue(0))] = reader.GetValue(1);
                }
            }
            return values;
        }

        private static object Find(Dictionary<string, object> values, object key)
        {
            object value;
            return key != null && values.TryGetValue(Convert.ToString(key), out value) && value != DBNull.Value ? value : null;
        }

        public void Dispose()
        {
            if (Sqlite != null)
            {
                Sqlite.Dispose();
            }
        }
    }

    public sealed class OleDbException : DbException
    {
        internal OleDbException(string message) : base(message)
        {
        }
    }
}
