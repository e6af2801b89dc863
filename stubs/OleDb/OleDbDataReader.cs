// Stand-in for the OLE DB provider's data reader, off Windows only (see OleDbConnection.cs and README.md).
// It reads SQLite's rows and describes their columns for the logs' headers.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Forwards each call to a SQLite reader, except GetSchemaTable, which it builds itself.
    /// </summary>
    public sealed class OleDbDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public int FieldCount
        {
            get { return reader.FieldCount; }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public string GetName(int ordinal)
        {
            return reader.GetName(ordinal);
        }

        public int GetOrdinal(string name)
        {
            return reader.GetOrdinal(name);
        }

        public bool IsDBNull(int ordinal)
        {
            return reader.IsDBNull(ordinal);
        }

        public string GetString(int ordinal)
        {
            return reader.GetString(ordinal);
        }

        public byte GetByte(int ordinal)
        {
            return reader.GetByte(ordinal);
        }

        public long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public object GetValue(int ordinal)
        {
            return reader.GetValue(ordinal);
        }

        public DataTable GetSchemaTable()
        {
            var table = new DataTable("SchemaTable");
            // Unlike OLE DB's schema table, which also has columns such as ColumnOrdinal and
            // AllowDBNull, this one has only these four, and any column not matched as text, dates
            // included, is typed int.
            table.Columns.Add("ColumnName", typeof(string));
            table.Columns.Add("DataType", typeof(Type));
            table.Columns.Add("ColumnSize", typeof(int));
            table.Columns.Add("NumericPrecision", typeof(int));
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // SQLite gives the declared type without its size: text is taken as sysname (128), numbers as int (10)
                bool text = Regex.IsMatch(reader.GetDataTypeName(i), "char|text|sysname", RegexOptions.IgnoreCase);
                table.Rows.Add(reader.GetName(i), text ? typeof(string) : typeof(int), 128, 10);
            }
            return table;
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
