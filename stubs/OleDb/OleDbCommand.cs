// Stand-in for the OLE DB provider's command, off Windows only (see OleDbConnection.cs and README.md).
// It turns the T-SQL of the queries into SQLite's dialect and runs it on the connection's SQLite database.
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Multiline;

        private static readonly Tuple<Regex, string>[] rewrites =
        {
            Rewrite(@"\bWITH\s*\(\s*NOLOCK\s*\)", ""),
            Rewrite(@"\b(master|msdb)\.(dbo)?\.", "$1."),
            Rewrite(@"(\[dbo\]|\bdbo)\.", ""),
            // a user table of another schema is held as the SQLite table named "<schema>.<table>"
            Rewrite(@"\[([^\]]+)\]\.\[", "[$1."),
            Rewrite(@"\bsys\.(\w+)", "sys_$1"),
            Rewrite(@"(?<![\w'])N'", "'"),
            Rewrite(@"\bconvert\s*\(\s*\w+\s*(\(\s*\d+\s*\))?\s*,", "("),
            Rewrite(@"\bisnull\s*\(", "ifnull("),
            Rewrite(@"@@(\w+)", "$1()"),
            // select ... into #t ... followed by the next statement of the batch, which has no semicolons
            Rewrite(@"^\s*select\b(.*?)\binto\s+#(\w+)(.*?)(?=^\s*select\b)", "create temp table #$2 as select$1$3;"),
            Rewrite(@"#(\w+)", "temp_$1"),
        };

        private readonly SqliteCommand[] statements;

        public OleDbCommand(string sql, OleDbConnection connection)
        {
            sql = rewrites.Aggregate(sql, (text, rewrite) => rewrite.Item1.Replace(text, rewrite.Item2));
            statements = sql.Split(';').Select(statement => new SqliteCommand(statement, connection.Sqlite)).ToArray();
        }

        public int CommandTimeout
        {
            get { return statements.Last().CommandTimeout; }
            set
            {
                foreach (var statement in statements)
                {
                    statement.CommandTimeout = value;
                }
            }
        }

        private static Tuple<Regex, string> Rewrite(string pattern, string replacement)
        {
            return Tuple.Create(new Regex(pattern, Options), replacement);
        }

        private SqliteCommand RunBatch()
        {
            foreach (var statement in statements.Take(statements.Length - 1))
            {
                statement.ExecuteNonQuery();
            }
            return statements.Last();
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(RunBatch().ExecuteReader());
        }

        public object ExecuteScalar()
        {
            return RunBatch().ExecuteScalar();
        }

        public void Dispose()
        {
            foreach (var statement in statements)
            {
                statement.Dispose();
            }
        }
    }
}
