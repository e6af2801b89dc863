/*
 * Loads the user tables of both databases into an id-to-"[user].[name]" map and a per-table
 * properties string. It then checks that each source table exists on the target with the same
 * properties. ConstraintsTriggersFK and Privileges wait on Tables.Ready to name objects from this
 * map. The properties string holds the ANSI_NULLS and QUOTED_IDENTIFIER settings, each included
 * only when its Config check is on.
 */
namespace MetadataCompare.BusinessLogic.SqlComparer
{
    using System.Data.OleDb;
    using System.IO;
    using System.Linq;
    using System.Text;

    using LogConsole;

    public class Tables : BaseSqlComparer
    {
        /// <summary>
        /// Only non-shipped user tables are read. With the two name filters commented out, the
        /// diagram tables are included here.
        /// </summary>
        private const string sqlTables = @"
        select id, uid,	name, OBJECTPROPERTY(id, 'IsAnsiNullsOn') IsAnsiNullsOn, OBJECTPROPERTY(id, 'IsQuotedIdentOn') IsQuotedIdentOn
from sysobjects WITH (NOLOCK)
where type = 'U' 
--and name <> 'dtproperties' 
--and name <> 'sysdiagrams'
and objectproperty( id, N'IsMSShipped' ) = 0
order by name, uid";

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => { this.GetTables(state.Source, sourceLogWriter); },
                () => { this.GetTables(state.Target, targetLogWriter); }
            );
        }

        public override bool Compare(GlobalState state)
        {
            bool ok = true;

            state.Source.Tables.Ready.WaitOne();
            state.Target.Tables.Ready.WaitOne();
            state.Source.TablesProperties.Ready.WaitOne();
            state.Target.TablesProperties.Ready.WaitOne();

            // The target names are copied to an array once, and each source table is then found by
            // a linear search.
            string[] targetTables = state.Target.Tables.Values.ToArray();
            // loop
            foreach (var table in state.Source.Tables.Values)
            {
                if (targetTables.Contains(table))
                {
                    // Both entries exist, because GetTables writes a property string for every
                    // name it puts in Tables.
                    if (state.Source.TablesProperties[table] != state.Target.TablesProperties[table])
                    {
                        ok
                            &=
                            Logger.CompareResult(
                                state,
                                table,
                                "Property Mismatch",
                                state.Source.TablesProperties[table],
                                state.Target.TablesProperties[table]);
                    }
                    else
                    {
                        ok &= Logger.CompareResult(state, table, true, null);
                    }
                }
                else
                {
                    // A source table missing on the target fails the result. Tables found only on
                    // the target are not reported.
                    ok &= Logger.CompareResult(state, table, false, null);
                }
            }
            return ok;
        }

        private void GetTables(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                using (OleDbCommand cmd = new OleDbCommand(sqlTables, conn))
                {
                    Config.ConfigureCommand(cmd);
                    using (OleDbDataReader rd = cmd.ExecuteReader())
                    {
                        var lengths = WriteHeaders(logWriter, rd);
                        int count = 0;
                        StringBuilder sb = new StringBuilder();

                        while (rd.Read())
                        {
                            count++;
                            WriteRecords(logWriter, lengths, rd, dbState);

                            int id = GetInt32(rd, "id");
                            int uid = GetInt32(rd, "uid");
                            string userName = dbState.ResolveUserId(uid);

                            string tableName = GetString(rd, "name");
                            bool ansiNulls = GetBool(rd, "IsAnsiNullsOn");
                            bool quotedIdent = GetBool(rd, "IsQuotedIdentOn");

                            string userTable = "[" + userName + "].[" + tableName + "]";
                            // Keyed by object id, so other comparers can turn a sysobjects id into
                            // this name.
                            dbState.Tables[id] = userTable;

                            // One builder is reused across rows and cleared so that each row's
                            // string starts empty.
                            sb.Clear();
                            if (Config.Check_IsAnsiNullsOn)
                            {
                                if (ansiNulls)
                                {
                                    sb.Append("IsAnsiNulls_On ");
                                }
                                else
                                {
                                    sb.Append("IsAnsiNulls_Off ");
                                }
                            }
                            if (Config.Check_IsQuotedIdentOn)
                            {
                                if (quotedIdent)
                                {
                                    sb.Append("IsQuotedIdent_On ");
                                }
                                else
                                {
                                    sb.Append("IsQuotedIdent_Off ");
                                }
                            }
                            // With both checks on, ANSI_NULLS on and QUOTED_IDENTIFIER off give
                            // "IsAnsiNulls_On IsQuotedIdent_Off ". With both checks off every
                            // table gets "", so properties always match.
                            dbState.TablesProperties[userTable] = sb.ToString();

                            // A progress line is written at every multiple of 1000 rows, such as
                            // 1,000 and 2,000.
                            if (count%1000 == 0)
                            {
                                FastConsole.WriteLine("Tables read from " + dbState.ServerName + " " + dbState.DbName + ": " + count.ToString("n0"));
                            }
                        }
                    }
                }
            }
            // Both handles are set only after every row is stored, so any comparer waiting on them
            // sees the full maps.
            dbState.Tables.Ready.Set();
            dbState.TablesProperties.Ready.Set();
        }
    }
}
