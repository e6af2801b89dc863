/*
 * Reads the user-table columns of source and target into per-table maps and compares them column
 * by column. QueryData runs GetColumns for both sides. Each pass picks a query by compatibility
 * level, resolves the owner through DatabaseState.ResolveUserId and turns each column into one
 * descriptive string. It stores that string under "[owner].[table] type" and the column name, then
 * sets Columns.Ready. Compare waits for both sides and reports count differences, missing, extra
 * and differing columns for tables found on both. ResolveUserId blocks on the Users or Schemas
 * Ready handle, so that collection must be signalled before GetColumns can finish.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;

namespace MetadataCompare.BusinessLogic.SqlComparer
{
    public class Columns : BaseSqlComparer
    {
        /// <summary>
        /// Gathers the qualifying tables into #tables first and joins the columns to it; a null
        /// collation comes back as an empty string.
        /// </summary>
        private const string sqlColumns =
@"
select 	
	o.id,
	o.uid,
	o.name,
    o.type
into #tables
from sysobjects o WITH (NOLOCK) 
where o.type = 'U' and o.name <> 'dtproperties' and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0


select 
	o.uid,
	o.name tablename,
    o.type,
	c.id, 
	c.colid,
    c.colorder, 
	c.name colname, 
	t.name typename,  
	c.length, 
	c.xscale, 
	c.isnullable,
	isnull(c.collation, '') collation, 
	isnull(d.text, '') defaultDefinition,
	isnull(cc.text, '') computedColumnDefinition,
    case when o.type = 'U' then ((c.status & 0x80)/0x80) else 0 end isIdentity
from syscolumns c WITH (NOLOCK) 
inner join #tables o WITH (NOLOCK) on o.id = c.id
left join systypes t WITH (NOLOCK) on c.xusertype = t.xusertype
left join syscomments d WITH (NOLOCK) on c.cdefault = d.id 
left join syscomments cc WITH (NOLOCK) on c.id = cc.id and c.colid = cc.number
order by o.uid, o.name, c.colorder";

        /// <summary>
        /// Used at compatibility 70 or lower; it returns an empty collation for every column, which
        /// GetColumns replaces with the database collation.
        /// </summary>
        private const string sqlColumns70 = 
@"
select 	
	o.id,
	o.uid,
	o.name,
    o.type
into #tables
from sysobjects o WITH (NOLOCK) 
where o.type = 'U' and o.name <> 'dtproperties' and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0

select 
	o.uid,
	o.name tablename,
    o.type,
	c.id, 
	c.colid,
    c.colorder, 
	c.name colname, 
	t.name typename,  
	c.length, 
	c.xscale, 
	c.isnullable,
	'' collation, 
	isnull(d.text, '') defaultDefinition,
	isnull(cc.text, '') computedColumnDefinition,
    case when o.type = 'U' then ((c.status & 0x80)/0x80) else 0 end isIdentity
from syscolumns c WITH (NOLOCK) 
inner join sysobjects o WITH (NOLOCK) on o.id = c.id
left join systypes t WITH (NOLOCK) on c.xusertype = t.xusertype
left join syscomments d WITH (NOLOCK) on c.cdefault = d.id 
left join syscomments cc WITH (NOLOCK) on c.id = cc.id and c.colid = cc.number
where o.type = 'U '
and o.name <> 'dtproperties' 
and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0
order by o.uid, o.name, c.colorder";

        public override void QueryData(GlobalState state, System.IO.StreamWriter sourceLogWriter, System.IO.StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => GetColumns(state.Source, sourceLogWriter),
                () => GetColumns(state.Target, targetLogWriter));
        }

        /// <summary>
        /// Only source tables that also exist in the target are examined, so a table on one side
        /// only produces no result here. Columns are compared by their descriptive string alone,
        /// not by the colid stored beside it.
        /// </summary>
        public override bool Compare(GlobalState state)
        {
            state.Source.Columns.Ready.WaitOne();
            state.Target.Columns.Ready.WaitOne();
            bool ok = true;
            foreach (var table in state.Source.Columns)
            {
                Dictionary<string, KeyValuePair<int, string>> targetColumns;
                if (state.Target.Columns.TryGetValue(table.Key, out targetColumns))
                {
                        bool eq = true;
                        // The count is reported separately from the per-column checks, so one
                        // added target column yields both a count mismatch and an "Extra Column"
                        // result.
                        if (table.Value.Count() != targetColumns.Values.Count())
                        {
                            ok &= Logger.CompareResult(state, table.Key, "Mismatch in Number of Columns", table.Value.Count(), targetColumns.Values.Count());
                            eq = false;
                        }
                        foreach (var col1 in table.Value)
                        {
                            KeyValuePair<int, string> col2;
                            if (!targetColumns.TryGetValue(col1.Key, out col2))
                            {
                                ok &= Logger.CompareResult(state, table.Key, "Missing Column (" + col1.Key + ")", null, null);
                                eq = false;
                            }
                            else if (col1.Value.Value != col2.Value)
                            {
                                ok &= Logger.CompareResult(state, table.Key, "Column Definition", table.Key + " " + col1.Value.ToString(), table.Key + " " + col2.ToString());
                                eq = false;
                            }
                        }
                        foreach (var col2 in targetColumns)
                        {
                            KeyValuePair<int, string> col1;

                            if (!table.Value.TryGetValue(col2.Key, out col1))
                            {
                                ok &= Logger.CompareResult(state, table.Key, "Extra Column (" + col2.Key + ")", null, null);
                                eq = false;
                            }
                        }
                        // A table is logged as equal only when none of the checks above fired.
                        if (eq)
                            ok &= Logger.CompareResult(state, table.Key, true, null);
                }
            }
            return ok;
        }

        void GetColumns(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();
                string sql;
                // Compatibility 80 selects sqlColumns; 70 selects sqlColumns70.
                if (dbState.Compatibility > 70)
                    sql = sqlColumns;
                else
                    sql = sqlColumns70;

                using (OleDbCommand command = new OleDbCommand(sql, conn))
                {
                    Config.ConfigureCommand(command);
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        int[] lengths = WriteHeaders(logWriter, reader);
                        int count = 0;
                        int colPos = 0;
                        int oldId = 0;
                        while (reader.Read())
                        {
                            count++;
                            WriteRecords(logWriter, lengths, reader, dbState);
                            int uid = GetInt32(reader, "uid");
                            // Blocks until Users or Schemas, depending on ServerVersion, is Ready.
                            // An unresolved uid becomes a "**UID**n" placeholder that then forms
                            // part of the key.
                            string uidName = dbState.ResolveUserId(uid);
                            string tablename = GetString(reader, "tablename");
                            string type = GetString(reader, "type");
                            int id = GetInt32(reader, "id");
                            int colid = GetInt32(reader, "colid");
                            int colorder = GetInt32(reader, "colorder");
                            string colname = GetString(reader, "colname");
                            string typename = GetString(reader, "typename");
                            int length = GetInt32(reader, "length");
                            int xscale = GetInt32(reader, "xscale");
                            bool isnullable = GetBool(reader, "isnullable");
                            string collation = GetString(reader, "collation");
                            string defaultDefinition = GetString(reader, "defaultDefinition");
                            string computedColumnDefinition = GetString(reader, "computedColumnDefinition");
                            bool isIdentity = GetBool(reader, "isIdentity");
                            // type is the two-character "U " from sysobjects, so keys look like
                            // "[dbo].[Orders] U ".
                            string key = "[" + uidName + "].[" + tablename + "] " + type;
                            // text, ntext and image are renamed to varchar, nvarchar and varbinary
                            // with length -1, which is printed as MAX, so such a column matches a
                            // column of the new type whose length is -1. decimal becomes numeric
                            // with its length unchanged.
                            if (typename == "text")
                            {
                                typename = "varchar";
                                length = -1;
                            }
                            if (typename == "ntext")
                            {
                                typename = "nvarchar";
                                length = -1;
                            }
                            if (typename == "decimal")
                            {
                                typename = "numeric";
                            }
                            if (typename == "image")
                            {
                                typename = "varbinary";
                                length = -1;
                            }

                            // The 70 query always returns an empty collation, and the other query
                            // returns one for null; either way it is replaced by the database
                            // collation.
                            if (collation == string.Empty)
                                collation = dbState.DatabaseCollation;
                            // Rows are ordered by uid, name and colorder, so one table's columns
                            // arrive together. Because oldId starts at 0, the first row starts a
                            // new table, and colPos then counts 1, 2, 3 within each table whatever
                            // the stored colorder values are.
                            if (oldId != id)
                            {
                                colPos = 0;
                                oldId = id;
                            }
                            colPos++;
                            // Argument 6 repeats the column name as a prefix. An int column Id,
                            // first in its table with length 4 and scale 0, gives "Id: ColPos 1 -
                            // ColName Id - Type int - Length 4 - Xscale 0 - Collation " followed
                            // by the database collation.
                            string colData = string.Format("{6}: ColPos {0} - ColName {1} - Type {2} - Length {3} - Xscale {4} - Collation {5}",
                                                            colPos, colname, typename, length == -1 ? "MAX" : length.ToString(), xscale, collation, colname);

                            if (isnullable)
                                colData = colData + " - NULL";
                            if (isIdentity)
                                colData = colData + " - IDENTITY";

                            // For the statement form shown in the comment below, everything up to
                            // and including the first " as " after the prefix is dropped, leaving
                            // "0". Wrapping quotes and parentheses are then stripped, and null in
                            // any case is written as NULL before Clean runs.
                            if (defaultDefinition != "")
                            {
                                string prefix = "create default ";// CREATE DEFAULT [dbo].[XXXX] AS 0
                                if (defaultDefinition.StartsWith(prefix, System.StringComparison.InvariantCultureIgnoreCase))
                                {
                                    defaultDefinition = defaultDefinition.Substring(defaultDefinition.IndexOf(" as ", prefix.Length, System.StringComparison.InvariantCultureIgnoreCase) + 4);
                                }
                                string sdef = RemoveQuotesAndParentheses(defaultDefinition);
                                if (String.Compare(sdef, "null", true) == 0)
                                    sdef = "NULL";
                                sdef = Clean(sdef);
                                colData += " - Default " + sdef;
                            }

                            if (computedColumnDefinition != "")
                            {

                                colData += " " + Clean(RemoveQuotesAndParentheses(computedColumnDefinition));
                            }

                            // The per-table map is created at the table's first column; a repeated
                            // column name under the same key overwrites the earlier entry.
                            if (!dbState.Columns.TryGetValue(key, out var columns))
                            {
                                columns = new Dictionary<string, KeyValuePair<int, string>>();
                                dbState.Columns[key] = columns;
                            }
                            columns[colname] = new KeyValuePair<int, string>(colid, colData);
                            // Progress is printed every 10,000 rows, counted across all tables.
                            if (count % 10000 == 0)
                                LogConsole.FastConsole.WriteLine("Columns read from " + dbState.ServerName + " " + dbState.DbName + ": " + count.ToString("n0"));
                        }
                    }
                }
            }
            dbState.Columns.Ready.Set();
        }

        /// <summary>
        /// Repeatedly trims and removes one outer pair of parentheses or single quotes while the
        /// text is longer than two characters. "(('abc'))" becomes "('abc')", then "'abc'", then
        /// "abc", while "()" and "''" stay as they are.
        /// </summary>
        private string RemoveQuotesAndParentheses(string text)
        {
            while(true)
            {
                text = text.Trim();
                if (text.StartsWith("(") && text.EndsWith(")")  &&  text.Length > 2)
                    text = text.Substring(1, text.Length-2);
                else if (text.StartsWith("'") && text.EndsWith("'") && text.Length > 2)
                    text = text.Substring(1, text.Length - 2);
                else
                    break;
            }
            return text;
        }
    }
}
