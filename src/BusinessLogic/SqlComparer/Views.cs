/*
 * Loads the non-shipped views of both databases as an id-to-"[user].[name]" map. For each source
 * view, it reports whether a view with the same name exists on the target. QueryData loads both
 * sides in parallel. Compare waits on each side's Views.Ready, which GetViews sets after reading
 * all rows.
 */
namespace MetadataCompare.BusinessLogic.SqlComparer
{
    using System.Data.OleDb;
    using System.IO;
    using System.Linq;

    public class Views : BaseSqlComparer
    {
        private const string sqlViews = @"
select id, uid,	name
from sysobjects WITH (NOLOCK)
where type = 'V' 
and objectproperty( id, N'IsMSShipped' ) = 0
order by name, uid";

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => { this.GetViews(state.Source, sourceLogWriter); },
                () => { this.GetViews(state.Target, targetLogWriter); }
            );
        }

        public override bool Compare(GlobalState state)
        {
            bool ok = true;

            state.Source.Views.Ready.WaitOne();
            state.Target.Views.Ready.WaitOne();

            // Views are matched by their full "[user].[name]" text with a linear search. Views
            // found only on the target are not reported.
            string[] targetView = state.Target.Views.Values.ToArray();
            // loop
            foreach (var view in state.Source.Views.Values)
            {
                ok &= Logger.CompareResult(state, view, targetView.Contains(view), null);
            }
            return ok;
        }

        private void GetViews(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                using (OleDbCommand cmd = new OleDbCommand(sqlViews, conn))
                {
                    Config.ConfigureCommand(cmd);
                    using (OleDbDataReader rd = cmd.ExecuteReader())
                    {
                        var lengths = WriteHeaders(logWriter, rd);

                        while (rd.Read())
                        {
                            WriteRecords(logWriter, lengths, rd, dbState);

                            int id = GetInt32(rd, "id");
                            int uid = GetInt32(rd, "uid");
                            string userName = dbState.ResolveUserId(uid);

                            string viewName = GetString(rd, "name");

                            // Same key format as Tables and Rows, so source and target names
                            // compare as equal strings.
                            dbState.Views[id] = "[" + userName + "].[" + viewName + "]";
                        }
                    }
                }
            }

            // Set only after every row is stored, so Compare never sees a partly loaded map.
            dbState.Views.Ready.Set();
        }
    }
}
