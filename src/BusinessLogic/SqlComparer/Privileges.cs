/*
 * Reads object-level permissions on user tables and views from sysprotects for both databases.
 * Each permission becomes one text line naming the grantor, grantee, grant type and privilege,
 * plus the affected columns when the column bitmap selects some. Compare then checks that every
 * source line for an object also exists on the target. Each loader waits on its database's Tables
 * and Columns maps, which other comparers fill, to name the object and its columns. It signals
 * Privileges.Ready when it is done.
 */
namespace MetadataCompare.BusinessLogic.SqlComparer
{
    using System;
    using System.Collections.Generic;
    using System.Data.OleDb;
    using System.IO;
    using System.Linq;

    public class Privileges : BaseSqlComparer
    {
        /// <summary>
        /// The case expressions turn sysprotects codes into readable text, and any action code not
        /// listed is passed through as its number. Rows where the grantee is the object's owner
        /// (o.uid = u.uid) are excluded.
        /// </summary>
        private const string sqlPrivileges = @"
select 
    o.id, 
    o.name,
    convert(sysname,user_name(p.grantor)) grantor,
    convert(sysname,user_name(u.uid)) grantee,
    convert(varchar(32),case p.protecttype
	when 204 then 'GRANT_W_GRANT'
	when 205 then 'GRANT'
	when 206 then 'DENY'
	end) [type],
    convert(varchar(32),case p.action
	when 26 then 'REFERENCES'
	when 178 then 'CREATE FUNCTION'
	when 193 then 'SELECT'
	when 195 then 'INSERT'
	when 196 then 'DELETE'
	when 197 then 'UPDATE'
	when 198 then 'CREATE TABLE'
	when 203 then 'CREATE DATABASE'
	when 207 then 'CREATE VIEW'
	when 222 then 'CREATE PROCEDURE'
	when 224 then 'EXECUTE'
	when 228 then 'BACKUP DATABASE'
	when 233 then 'CREATE DEFAULT'
	when 235 then 'BACKUP LOG'
	when 236 then 'CREATE RULE'
	else cast(p.action as varchar(32))
	end) privilege,
	columns
from sysobjects o WITH (NOLOCK)
inner join sysprotects p WITH (NOLOCK) on p.id = o.id
inner join sysusers u WITH (NOLOCK) on u.uid = p.uid
where o.type in ('U','V')
and o.uid <> u.uid
order by o.name, o.id, grantor, grantee, [type], privilege";

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => { this.GetPrivileges(state.Source, sourceLogWriter); },
                () => { this.GetPrivileges(state.Target, targetLogWriter); }
            );
        }

        public override bool Compare(GlobalState state)
        {
            bool ok = true;

            state.Source.Privileges.Ready.WaitOne();
            state.Target.Privileges.Ready.WaitOne();

            foreach (var item in state.Source.Privileges)
            {
                // These two keys are skipped on every run, whatever privileges they hold on either
                // side.
                if (item.Key == "syslogins")
                {
                    continue;
                }

                if (item.Key == "sysoledbusers")
                {
                    continue;
                }

                HashSet<string> values;
                // Objects with no privileges on the target are not reported. Each source line is
                // looked up in the target's set, and every missing line fails the result.
                if (state.Target.Privileges.TryGetValue(item.Key, out values))
                {
                    bool match = true;

                    foreach (string value in item.Value)
                    {
                        if (!values.Contains(value))
                        {
                            ok &= Logger.CompareResult(state, item.Key, false, value);
                            match = false;
                        }
                    }
                    if (match)
                    {
                        ok &= Logger.CompareResult(state, item.Key, true, null);
                    }
                }
            }
            return ok;
        }

        private void GetPrivileges(DatabaseState dbState, StreamWriter logWriter)
        {
            // These flags make each wait below happen once per loader, and only when the first row
            // arrives. A database with no privilege rows never waits on Tables or Columns.
            bool tablesReady = false;
            bool columnsReady = false;

            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                using (OleDbCommand cmd = new OleDbCommand(sqlPrivileges, conn))
                {
                    Config.ConfigureCommand(cmd);
                    using (OleDbDataReader rd = cmd.ExecuteReader())
                    {
                        var lengths = WriteHeaders(logWriter, rd);

                        while (rd.Read())
                        {
                            WriteRecords(logWriter, lengths, rd, dbState);

                            int id = GetInt32(rd, "id");

                            string grantor = GetString(rd, "grantor");
                            string grantee = GetString(rd, "grantee");
                            string type = GetString(rd, "type");
                            string privilege = GetString(rd, "privilege");

                            if (!tablesReady)
                            {
                                dbState.Tables.Ready.WaitOne();
                                tablesReady = true;
                            }

                            string tableName;
                            // Objects not found in the Tables map, such as views, fall back to the
                            // bare sysobjects name.
                            if (!dbState.Tables.TryGetValue(id, out tableName))
                            {
                                tableName = GetString(rd, "name");
                            }

                            HashSet<string> listPrivileges;
                            if (!dbState.Privileges.TryGetValue(tableName, out listPrivileges))
                            {
                                listPrivileges = new HashSet<string>();
                                dbState.Privileges[tableName] = listPrivileges;
                            }

                            string columnsInPrivilege = string.Empty;

                            // A null bitmap leaves columnsInPrivilege empty, so the line names no
                            // columns.
                            var bitmap = GetBitmap(rd, "columns");

                            // columns

                            if (!columnsReady)
                            {
                                dbState.Columns.Ready.WaitOne();
                                columnsReady = true;
                            }

                            // An 8-entry bitmap with its first entry set and the other seven clear
                            // lists no columns; any other bitmap is matched against the column
                            // map. Entry 0 acts as an inversion flag. A column is listed when its
                            // entry differs from entry 0, which means set entries when entry 0 is
                            // clear and clear entries when entry 0 is set.
                            if (bitmap != null)
                            {
                                // 10 00 00 00 00 00 00 00
                                // 30 00 00 00 00 00 00 00

                                if (bitmap.Length != 8 || !bitmap[0] || bitmap[1] || bitmap[2] || bitmap[3] || bitmap[4] || bitmap[5] || bitmap[6] || bitmap[7])
                                {
                                    Dictionary<string, KeyValuePair<int, string>> columns;
                                    // The Columns map is keyed by the object name plus " U " or "
                                    // V ", tried in that order. If neither key exists, no columns
                                    // are listed.
                                    if (dbState.Columns.TryGetValue(tableName + " U ", out columns) || dbState.Columns.TryGetValue(tableName + " V ", out columns))
                                    {
                                        HashSet<string> listColumns = new HashSet<string>();

                                        // Entry i stands for column position i. The loop stops at
                                        // the column count or the bitmap length, whichever is
                                        // smaller: with 3 columns and a 16-entry bitmap it checks
                                        // entries 1 to 3.
                                        for (int i = 1; i < Math.Min(columns.Count + 1, bitmap.Length); i++)
                                        {
                                            if ((!bitmap[0] && bitmap[i]) || (bitmap[0] && !bitmap[i]))
                                            {
                                                // This finds the column whose stored position equals
                                                // i. If none matches, the default pair has a null
                                                // Key and the position number itself is listed
                                                // instead.
                                                var first = columns.FirstOrDefault(t => t.Value.Key == i);

                                                listColumns.Add(first.Key ?? i.ToString());
                                            }
                                        }
                                        if (listColumns.Count() != 0)
                                        {
                                            // For example, columns Name and City produce " (Name,
                                            // City)", which is appended inside the privilege text.
                                            columnsInPrivilege = " (" + string.Join(", ", listColumns) + ")";
                                        }
                                    }
                                }
                            }

                            // ignore standard for all users
                            if (!(grantor == "INFORMATION_SCHEMA" && grantee == "public" && type == "GRANT" && privilege == "SELECT"))
                            {
                                // A line looks like "   grantor dbo -> grantee app (type GRANT
                                // privilege SELECT (Name))". The set drops exact duplicates, so
                                // repeated rows count once.
                                listPrivileges.Add(string.Format("   grantor {0} -> grantee {1} (type {2} privilege {3}{4})",
                                    grantor, grantee, type, privilege, columnsInPrivilege));
                            }
                        }
                    }
                }
            }

            // Set only after all rows are read, which is also after both waits above if any rows
            // arrived.
            dbState.Privileges.Ready.Set();
        }
    }
}
