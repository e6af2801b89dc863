/*
 * Reads role membership from the source and target databases in parallel and checks that every
 * role on the source exists on the target with at least the same members. GetUsersPerRole builds
 * DatabaseState.Roles, a map from role name to a set of member names, and sets its Ready event.
 * Compare waits on both sides before comparing.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;

namespace MetadataCompare.BusinessLogic.SqlComparer
{
    public class Roles : BaseSqlComparer
    {
        #region SQL Code

        /// <summary>
        /// Every named sysusers row is listed with each of its members. The LEFT JOINs keep rows
        /// with no members, which yield a single row whose member name is null.
        /// </summary>
        private const string sqlUsersPerRole = @"
SELECT g.name GroupName, u.name MemberName
FROM sysusers g WITH (NOLOCK) 
LEFT JOIN sysmembers m WITH (NOLOCK) ON g.uid = m.groupuid
LEFT JOIN sysusers u WITH (NOLOCK) ON u.uid = m.memberuid
WHERE g.name IS NOT NULL
ORDER by g.name, u.name";

        #endregion

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => GetUsersPerRole(state.Source, sourceLogWriter),
                () => GetUsersPerRole(state.Target, targetLogWriter));
        }

        public override bool Compare(GlobalState state)
        {
            state.Source.Roles.Ready.WaitOne();
            state.Target.Roles.Ready.WaitOne();

            bool Ret = true;
            foreach (var item in state.Source.Roles)
            {
                // This name is skipped even when it differs between the two sides.
                if (item.Key == "system_function_schema") continue;

                if (state.Target.Roles.TryGetValue(item.Key, out HashSet<string> details))
                {
                    bool written = true;

                    // Only members missing on the target are reported; extra members on the target
                    // do not fail the role.
                    foreach (var member in item.Value)
                    {
                        // An empty member name is never reported as missing.
                        if (!details.Contains(member) && member != "")
                        {
                            Ret &= Logger.CompareResult(state, item.Key, "Missing Member (" + member + ")");
                            written = false;
                        }
                    }

                    // A role gets its success line only when no member was missing.
                    if (written)
                        Ret &= Logger.CompareResult(state, item.Key, true);
                }
                else
                {
                    Ret &= Logger.CompareResult(state, item.Key, false);
                }
            }
            return Ret;
        }

        public void GetUsersPerRole(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();
                using (var comm = new OleDbCommand(sqlUsersPerRole, conn))
                {
                    Config.ConfigureCommand(comm);
                    using (OleDbDataReader rdr = comm.ExecuteReader())
                    {
                        int[] lengths = WriteHeaders(logWriter, rdr);

                        while (rdr.Read())
                        {
                            WriteRecords(logWriter, lengths, rdr, dbState);

                            string groupName  = GetString(rdr, "GroupName");
                            string memberName = GetString(rdr, "MemberName");

                            // The first row for a name creates its set, and the set drops
                            // duplicate member names.
                            if (! dbState.Roles.TryGetValue(groupName, out HashSet<string> details))
                            {
                                details = new HashSet<string>();
                                dbState.Roles[groupName] = details;
                            }

                            details.Add(memberName);
                        }
                    }
                }
            }

            dbState.Roles.Ready.Set();
        }
    }
}
