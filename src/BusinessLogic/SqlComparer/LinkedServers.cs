/*
 * Reads the linked servers registered on the source and target servers in parallel. For each
 * source server, it reports whether the target has one with the same name and the same rpc and
 * data access settings. GetLinkedServers stores one descriptor string per server name in
 * DatabaseState.LinkedServers and sets its Ready event. Compare waits on that event for both sides
 * before comparing.
 */
using System.IO;
using System.Data.OleDb;

namespace MetadataCompare.BusinessLogic.SqlComparer
{
    public class LinkedServers : BaseSqlComparer
    {
        #region SQL Code

        private const string sqlLinkedServers = @"
select srvname, rpc, dataaccess from master..sysservers WITH (NOLOCK)
where srvid <> 0
order by srvname";

        /// <summary>
        /// For compatibility level 70 the rpc and dataaccess columns are fixed at 1, so every
        /// server there is described as having both.
        /// </summary>
        private const string sqlLinkedServers7 = @"
select srvname, 1 rpc, 1 dataaccess from master..sysservers WITH (NOLOCK)
where srvid <> 0
order by srvname";

        #endregion

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => GetLinkedServers(state.Source, sourceLogWriter),
                () => GetLinkedServers(state.Target, targetLogWriter));
        }

        public override bool Compare(GlobalState state)
        {
            state.Source.LinkedServers.Ready.WaitOne();
            state.Target.LinkedServers.Ready.WaitOne();

            bool Ret = true;
            // Only source servers are checked; a server that exists just on the target is not
            // reported.
            foreach (var item in state.Source.LinkedServers)
            {
                if (!state.Target.LinkedServers.TryGetValue(item.Key, out string desc))
                {
                    Ret &= Logger.CompareResult(state, item.Key, false);
                }
                else
                {
                    if (desc != item.Value)
                    {
                        Ret &= Logger.CompareResult(state, item.Key, "Linked Server Mismatch", item.Value, desc);
                    }
                    else
                    {
                        Ret &= Logger.CompareResult(state, item.Key, true);
                    }
                }
            }
            return Ret;
        }

        private void GetLinkedServers(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                string sqlToUse;
                // Only level 70 exactly uses the fixed-flag query; every other level reads the
                // real columns.
                if (dbState.Compatibility == 70)
                {
                    sqlToUse = sqlLinkedServers7;
                }
                else
                {
                    sqlToUse = sqlLinkedServers;
                }

                using (var comm = new OleDbCommand(sqlToUse, conn))
                {
                    Config.ConfigureCommand(comm);
                    using (OleDbDataReader rdr = comm.ExecuteReader())
                    {
                        int[] lengths = WriteHeaders(logWriter, rdr);
                        while (rdr.Read())
                        {
                            WriteRecords(logWriter, lengths, rdr, dbState);

                            string srvName = GetString(rdr, "srvname");
                            bool rpc = GetBool(rdr, "rpc");
                            bool dataaccess = GetBool(rdr, "dataaccess");
                            // The descriptor joins the two flags. Both set gives "rpc dataaccess",
                            // only data access gives " dataaccess" with its leading space, and
                            // neither gives an empty string. A repeated name overwrites the
                            // earlier entry.
                            dbState.LinkedServers[srvName] = (rpc ? "rpc" : "") + (dataaccess ? " dataaccess" : "");
                        }
                    }
                }
            }

            dbState.LinkedServers.Ready.Set();
        }
    }
}
