/*
 * Loads the check constraints, triggers and foreign keys (sysobjects xtypes C, TR and F) of each
 * non-shipped object in the source and target databases, grouped by parent name, and checks that
 * every source entry also exists on the target. QueryData reads both databases at the same time on
 * separate connections. Each loader first waits for its own database's Tables map, so that parents
 * can be named as "[user].[name]". It then fills ChildObjects and signals that collection's Ready
 * handle, which Compare waits on before it loops.
 */
namespace MetadataCompare.BusinessLogic.SqlComparer
{
    using System.Collections.Generic;
    using System.Data.OleDb;
    using System.IO;

    public class ConstraintsTriggersFK : BaseSqlComparer
    {
        /// <summary>
        /// c.parent_obj links each child object to its owning object. The query leaves out shipped
        /// system objects and the two diagram tables, and orders the rows by parent and then by
        /// child name.
        /// </summary>
        private const string sqlDependantObjects = @"
select o.id, o.name parent_name, c.name, c.xtype
from sysobjects o WITH (NOLOCK)
inner join sysobjects c WITH (NOLOCK) on c.parent_obj = o.id
WHERE c.xtype in ('C', 'TR', 'F')
and o.name not like 'dtproperties' 
and o.name not like 'sysdiagrams' 
and objectproperty( o.id, N'IsMSShipped' ) = 0
order by o.name, o.id, c.name asc";

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => { this.GetDependantObjects(state.Source, sourceLogWriter); },
                () => { this.GetDependantObjects(state.Target, targetLogWriter); }
            );
        }

        public override bool Compare(GlobalState state)
        {
            // wait untill ready
            state.Source.ChildObjects.Ready.WaitOne();
            state.Target.ChildObjects.Ready.WaitOne();

            bool ok = true;
            // loop
            foreach (var parent in state.Source.ChildObjects)
            {
                HashSet<string> listTargetValues;
                // Only source parents that exist on both sides are checked, and only in one
                // direction. A parent missing from the target is not reported, and entries found
                // only on the target never fail the result.
                if (state.Target.ChildObjects.TryGetValue(parent.Key, out listTargetValues))
                {
                    bool match = true;

                    foreach (string value in parent.Value)
                    {
                        if (!listTargetValues.Contains(value))
                        {
                            ok &= Logger.CompareResult(state, parent.Key, false, value);
                            match = false;
                        }
                    }
                    // One success line per parent, written only when none of its source entries
                    // was missing on the target.
                    if (match)
                    {
                        ok &= Logger.CompareResult(state, parent.Key, true, null);
                    }
                }
            }
            return ok;
        }

        private void GetDependantObjects(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                using (OleDbCommand cmd = new OleDbCommand(sqlDependantObjects, conn))
                {
                    Config.ConfigureCommand(cmd);
                    using (OleDbDataReader rd = cmd.ExecuteReader())
                    {
                        var lengths = WriteHeaders(logWriter, rd);

                        // the parents' names come from Tables, which is loaded in parallel
                        dbState.Tables.Ready.WaitOne();
                        while (rd.Read())
                        {
                            WriteRecords(logWriter, lengths, rd, dbState);

                            int id = GetInt32(rd, "id");

                            string parentTableName;
                            // Tables holds only type U objects, so a parent such as a view is not
                            // found there. It then falls back to the bare parent_name, without the
                            // user prefix.
                            if (!dbState.Tables.TryGetValue(id, out parentTableName))
                            {
                                parentTableName = GetString(rd, "parent_name");
                            }

                            string name = GetString(rd, "name");
                            string xType = GetString(rd, "xtype");

                            // Add DependantObjects
                            HashSet<string> listDependantObjects;
                            if (!dbState.ChildObjects.TryGetValue(parentTableName, out listDependantObjects))
                            {
                                listDependantObjects = new HashSet<string>();
                                dbState.ChildObjects[parentTableName] = listDependantObjects;
                            }

                            // The name and xtype are combined, so a foreign key FK_Orders becomes
                            // "FK_Orders (F)". An object with the same name but a different type
                            // therefore counts as missing.
                            listDependantObjects.Add(name + " (" + xType + ")");
                        }
                    }
                }
            }

            // This is set after the reader and the connection are disposed. Compare blocks until
            // both databases reach this point.
            dbState.ChildObjects.Ready.Set();
        }
    }
}
