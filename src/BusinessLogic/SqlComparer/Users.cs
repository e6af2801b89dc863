/*
 * Loads database users from sysusers for both databases, and on servers at version 90 or above
 * also loads schemas from sys.schemas, then compares users by name. QueryData runs the two user
 * loads together and starts the schema loads only after both have finished. Compare waits only on
 * Users.Ready. For each source user it finds the target user with the same name and reports each
 * differing flag, one match line when none differ, or absence.
 */
namespace MetadataCompare.BusinessLogic.SqlComparer
{
    using System.Data.OleDb;
    using System.IO;
    using System.Linq;

    using MetadataCompare.BusinessEntities;

    public class Users : BaseSqlComparer
    {
        /// <summary>
        /// Only rows with issqlrole = 0 are loaded.
        /// </summary>
        private const string sqlUsers = @"
select uid, name, islogin, issqlrole, hasdbaccess 
from sysusers WITH (NOLOCK)
where issqlrole = 0
order by name, uid";

        private const string sqlSchemas = @"SELECT schema_id, name FROM sys.schemas WITH (NOLOCK)";

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(() => { this.GetUsers(state.Source, sourceLogWriter); }, () => { this.GetUsers(state.Target, targetLogWriter); });

            RunInParallel(() => { this.GetSchemas(state.Source, sourceLogWriter); }, () => { this.GetSchemas(state.Target, targetLogWriter); });
        }

        public override bool Compare(GlobalState state)
        {

            // wait untill ready
            state.Source.Users.Ready.WaitOne();
            state.Target.Users.Ready.WaitOne();

            bool outcome = true;

            // loop
            var dict = state.Target.Users.Values.ToDictionary(t => t.Name);

            foreach (var source in state.Source.Users.Values)
            {
                // This name is skipped on every run.
                if (source.Name == "system_function_schema")
                {
                    continue;
                }


                DbUser targetUser;
                if (dict.TryGetValue(source.Name, out targetUser))
                {
                    bool match = true;

                    // Each flag is checked on its own, so one user can produce up to three
                    // mismatch lines.
                    if (source.IsLogin != targetUser.IsLogin)
                    {
                        outcome &= Logger.CompareResult(state, source.Name, "IsLogin", source.IsLogin, targetUser.IsLogin);
                        match = false;
                    }

                    if (source.IsSqlRole != targetUser.IsSqlRole)
                    {
                        outcome &= Logger.CompareResult(state, source.Name + " (Role)", "IsSqlRole", source.IsSqlRole, targetUser.IsSqlRole);
                        match = false;
                    }

                    if (source.HasDbAccess != targetUser.HasDbAccess)
                    {
                        outcome &= Logger.CompareResult(state, source.Name, "HasDbAccess", source.HasDbAccess, targetUser.HasDbAccess);
                        match = false;
                    }

                    if (match)
                    {
                        outcome &= Logger.CompareResult(state, source.Name, true, null);
                    }

                }
                else
                {
                    // A source user with no same-named target user fails the result. Users found
                    // only on the target are not reported.
                    outcome &= Logger.CompareResult(state, source.Name, false, null);
                }
            }
            return outcome;
        }

        public void GetUsers(DatabaseState dbState, StreamWriter logWriter)
        {
            // get
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                using (OleDbCommand cmd = new OleDbCommand(sqlUsers, conn))
                {
                    Config.ConfigureCommand(cmd);
                    using (OleDbDataReader rd = cmd.ExecuteReader())
                    {
                        var lengths = WriteHeaders(logWriter, rd);

                        while (rd.Read())
                        {
                            WriteRecords(logWriter, lengths, rd, null);

                            DbUser user = new DbUser()
                                              {
                                                  Uid = GetInt32(rd, "uid"),
                                                  Name = GetString(rd, "name"),
                                                  IsSqlRole = GetBool(rd, "issqlrole"),
                                                  IsLogin = GetBool(rd, "islogin"),
                                                  HasDbAccess = GetBool(rd, "hasdbaccess")
                                              };

                            // Keyed by uid, so a repeated uid keeps the last row.
                            dbState.Users[user.Uid] = user;
                        }
                    }
                }
            }

            // Set after the connection is disposed; Compare blocks on this handle for both
            // databases.
            dbState.Users.Ready.Set();
        }

        public void GetSchemas(DatabaseState dbState, StreamWriter logWriter)
        {
            // Below version 90 this returns before connecting, so no schemas are loaded.
            if (dbState.ServerVersion < 90)
            {
                return;
            }

            // get
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                using (OleDbCommand cmd = new OleDbCommand(sqlSchemas, conn))
                {
                    Config.ConfigureCommand(cmd);

                    using (OleDbDataReader rd = cmd.ExecuteReader())
                    {
                        var lengths = WriteHeaders(logWriter, rd);

                        while (rd.Read())
                        {
                            WriteRecords(logWriter, lengths, rd, null);

                            int schemaId = GetInt32(rd, "schema_id");
                            string name = GetString(rd, "name");

                            // Maps each schema id to its name.
                            dbState.Schemas[schemaId] = name;
                        }
                    }
                }
            }

            dbState.Schemas.Ready.Set();
        }
    }
}
