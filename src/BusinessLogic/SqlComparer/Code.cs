/*
 * Collects the programmable objects (procedures, functions, views, triggers and similar sysobjects
 * types) of source and target and compares the settings recorded for each. QueryData hands
 * GetCodeObjects for both sides to RunInParallel. Each loader fills its database's Code map, keyed
 * by "[schema].[name] type", and sets Code.Ready when done. Compare waits on both Ready handles,
 * then walks the source map and reports each object as equal, mismatched or missing. The stored
 * value holds only the ANSI_NULLS and QUOTED_IDENTIFIER flags that Config enables, not object
 * bodies.
 */
using System;
using System.Data.OleDb;
using System.Text;

namespace MetadataCompare.BusinessLogic.SqlComparer
{
    public class Code : BaseSqlComparer
    {
        private const string sqlGetCodedObjects2000 =
            @"
SELECT id, user_name(uid) [schema], name, type, OBJECTPROPERTY(id, 'ExecIsAnsiNullsOn') ExecIsAnsiNullsOn, OBJECTPROPERTY(id, 'ExecIsQuotedIdentOn') ExecIsQuotedIdentOn
FROM sysobjects WITH (NOLOCK)
WHERE type in ('P','FN','IF','TF','V','TR','AF','FS','FT','PC','TA') and  OBJECTPROPERTY(id, 'IsMsShipped') = 0
ORDER BY type, name, [schema]";

        /// <summary>
        /// Differs from the 2000 query only in using schema_name instead of user_name for the owner
        /// column; GetCodeObjects picks it when ServerVersion is 90 or higher.
        /// </summary>
        private const string sqlGetCodedObjects2005 =
            @"
SELECT id, schema_name(uid) [schema], name, type, OBJECTPROPERTY(id, 'ExecIsAnsiNullsOn') ExecIsAnsiNullsOn, OBJECTPROPERTY(id, 'ExecIsQuotedIdentOn') ExecIsQuotedIdentOn
FROM sysobjects WITH (NOLOCK)
WHERE type in ('P','FN','IF','TF','V','TR','AF','FS','FT','PC','TA') and  OBJECTPROPERTY(id, 'IsMsShipped') = 0
ORDER BY type, name, [schema]";
        /// <summary>
        /// When set, rows of type TR are dropped before they reach the Code map, so triggers are
        /// neither stored nor compared.
        /// </summary>
        readonly bool skipTriggers;

        public Code(bool skipTriggers)
        {
            this.skipTriggers = skipTriggers;
        }

        public override void QueryData(GlobalState state, System.IO.StreamWriter sourceLogWriter, System.IO.StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => GetCodeObjects(state.Source, sourceLogWriter),
                () => GetCodeObjects(state.Target, targetLogWriter));
        }

        /// <summary>
        /// Only source keys drive the loop, so objects found only in the target produce no result.
        /// ok starts true and is ANDed with every CompareResult, so it ends false if any call
        /// returned false.
        /// </summary>
        public override bool Compare(GlobalState state)
        {
            state.Source.Code.Ready.WaitOne();
            state.Target.Code.Ready.WaitOne();
            bool ok = true;
            // Keys come from GetCodeObjects, where the two-character type column pads one-letter
            // types, which is why the skipped keys end in "P ".
            foreach (var kvp in state.Source.Code)
            {
                // Exceptions in system DBs:
                if (kvp.Key == "[dbo].[sp_help_revlogin] P ") // different body
                    continue;
                if (kvp.Key == "[dbo].[sp_hexadecimal] P ") // source has at least one extra \n at the end
                    continue;
                if (state.Target.Code.TryGetValue(kvp.Key, out string oValue)) // property object exists
                {
                    // Values are the flag strings built in GetCodeObjects; with both Config checks
                    // off both are empty, so every object present on both sides counts as equal.
                    if (kvp.Value != oValue)
                        ok &= Logger.CompareResult(state, kvp.Key, "Property Mismatch", kvp.Value, oValue); // Properties don't match
                    else
                        ok &= Logger.CompareResult(state, kvp.Key, true); // objects equal 
                }
                else
                    ok &= Logger.CompareResult(state, kvp.Key, false); // Missing
            }
            return ok;
        }

        void GetCodeObjects(DatabaseState dbState, System.IO.StreamWriter logWriter)
        {
            string sql;
            if (dbState.ServerVersion < 90)
                sql = sqlGetCodedObjects2000;
            else
                sql = sqlGetCodedObjects2005;

            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();
                using (OleDbCommand command = new OleDbCommand(sql, conn))
                {
                    Config.ConfigureCommand(command);
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        int[] lengths = WriteHeaders(logWriter, reader);

                        StringBuilder info = new StringBuilder();
                        while (reader.Read())
                        {
                            // WriteRecords runs before any filter below, so the log receives
                            // skipped rows as well.
                            WriteRecords(logWriter, lengths, reader, dbState);
                            int id = GetInt32(reader, "id");
                            string schema = GetString(reader, "schema");
                            string name = GetString(reader, "name");
                            string type = GetString(reader, "type");
                            // type comes from a two-character column, so one-letter types carry a
                            // trailing space ("P "), while "TR" fills the width and compares as
                            // is.
                            if (skipTriggers && type == "TR")
                                continue;
                            bool ExecIsAnsiNullsOn = GetBool(reader, "ExecIsAnsiNullsOn");
                            bool ExecIsQuotedIdentOn = GetBool(reader, "ExecIsQuotedIdentOn");

                            // System SPs
                            if (type == "P " && schema == "dbo" &&
                               (name.StartsWith("dt_") || name == "sp_creatediagram" || name == "sp_helpdiagramdefinition" || name == "sp_helpdiagrams" ||
                                name == "sp_renamediagram" || name == "sp_upgraddiagrams" ||
                                name.StartsWith("sp_MSins_") || name.StartsWith("sp_MSdel_") || name.StartsWith("sp_MSupd_")))
                                continue;

                            // info is reused across rows, so it is cleared before each object's
                            // flags are appended.
                            info.Clear();
                            // Each enabled check appends one token. With both checks on,
                            // ANSI_NULLS on and QUOTED_IDENTIFIER off give "ExecIsAnsiNulls_On
                            // ExecIsQuotedIdent_Off ". A later row with the same key overwrites
                            // the earlier value.
                            if (Config.Check_IsAnsiNullsOn)
                                if (ExecIsAnsiNullsOn)
                                    info.Append("ExecIsAnsiNulls_On ");
                                else
                                    info.Append("ExecIsAnsiNulls_Off ");
                            if (Config.Check_IsQuotedIdentOn)
                                if (ExecIsQuotedIdentOn)
                                    info.Append("ExecIsQuotedIdent_On ");
                                else
                                    info.Append("ExecIsQuotedIdent_Off ");

                            // Append schema and object name for the type
                            dbState.Code["[" + schema + "].[" + name + "] " + type] = info.ToString();
                        }
                    }
                }
            }
            // Set only after the reader is exhausted; this releases Compare's WaitOne for this
            // side.
            dbState.Code.Ready.Set();
        }
    }
}
