/*
 * Reads the nonclustered index keys of user tables and views from the source and target databases
 * in parallel. It folds each index into one definition string, then checks that every index found
 * on a source object exists with the same definition on the target. GetIndexes fills
 * DatabaseState.Indexes, a map from resolved object name to a map from index name to definition,
 * and sets its Ready event when done. Compare blocks until the Ready events for indexes, tables
 * and views on both sides have all been set, so it cannot finish before all of those loads have
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;

namespace MetadataCompare.BusinessLogic.SqlComparer
{
    public class Indexes : BaseSqlComparer
    {
        #region SQL Code

        /// <summary>
        /// Oldest query: the descending flag is fixed at 0 and filter_definition is a typed null,
        /// so all three queries return the same columns. The condition indid &gt; 1 keeps only
        /// nonclustered indexes, since 0 is a heap and 1 the clustered index. The ordering keeps
        /// all key rows of one index together and in key order, which the grouping loop in
        /// GetIndexes depends on.
        /// </summary>
        private const string sqlIndexKeys70 = @"
select o.id, user_name(o.uid) parent_schema, o.name parent_name, i.name index_name, c.name, k.keyno, 0 isDescending, cast(null as nvarchar(4000)) filter_definition 
from dbo.sysobjects o WITH (NOLOCK)
inner join dbo.sysindexes i WITH (NOLOCK) on i.id = o.id 
inner join dbo.sysindexkeys k WITH (NOLOCK) on  k.id = i.id and i.indid = k.indid
inner join dbo.syscolumns c WITH (NOLOCK) on c.id = i.id and c.colid = k.colid
where 
k.indid > 1
and o.type in ('U', 'V')
and o.name <> 'dtproperties' 
and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and i.status & 32 <> 32 --hypothetical
and i.status & 64 <> 64 --statistics
order by user_name(o.uid), o.name, i.name, k.keyno, c.name";

        /// <summary>
        /// Same as the 70 query, except that the sort direction of each key column is read with
        /// INDEXKEY_PROPERTY.
        /// </summary>
        private const string sqlIndexKeys80 = @"
select o.id, user_name(o.uid) parent_schema, o.name parent_name, i.name index_name, c.name, k.keyno, INDEXKEY_PROPERTY(k.id, k.indid, k.keyno,'IsDescending') isDescending, cast(null as nvarchar(4000)) filter_definition 
from dbo.sysobjects o WITH (NOLOCK)
inner join dbo.sysindexes i WITH (NOLOCK) on i.id = o.id 
inner join dbo.sysindexkeys k WITH (NOLOCK) on  k.id = i.id and i.indid = k.indid
inner join dbo.syscolumns c WITH (NOLOCK) on c.id = i.id and c.colid = k.colid
where 
k.indid > 1
and o.type in ('U', 'V')
and o.name <> 'dtproperties' 
and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and i.status & 32 <> 32 --hypothetical
and i.status & 64 <> 64 --statistics
order by user_name(o.uid), o.name, i.name, k.keyno, c.name";

        /// <summary>
        /// Adds filter_definition by joining sys.indexes and takes the schema from
        /// OBJECT_SCHEMA_NAME. This query is used when compatibility is 100 or higher.
        /// </summary>
        private const string sqlIndexKeys100 = @"
select o.id, OBJECT_SCHEMA_NAME(o.id, DB_ID()) parent_schema,  o.name parent_name, i.name index_name, c.name, k.keyno, INDEXKEY_PROPERTY(k.id, k.indid, k.keyno,'IsDescending') isDescending, f.filter_definition
from dbo.sysobjects o WITH (NOLOCK)
inner join dbo.sysindexes i WITH (NOLOCK) on i.id = o.id 
inner join dbo.sysindexkeys k WITH (NOLOCK) on  k.id = i.id and i.indid = k.indid
inner join dbo.syscolumns c WITH (NOLOCK) on c.id = i.id and c.colid = k.colid
inner join sys.indexes f WITH (NOLOCK) ON f.object_id = i.id and i.indid = f.index_id 
where 
k.indid > 1
and o.type in ('U', 'V')
and o.name <> 'dtproperties' 
and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and i.status & 32 <> 32 --hypothetical
and i.status & 64 <> 64 --statistics
order by OBJECT_SCHEMA_NAME(o.id, DB_ID()), o.name, i.name, k.keyno, c.name";

        #endregion

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            // Loads both databases at the same time, each on its own connection and log writer.
            RunInParallel(
                () => GetIndexes(state.Source, sourceLogWriter),
                () => GetIndexes(state.Target, targetLogWriter));
        }

        public override bool Compare(GlobalState state)
        {
            bool ret = true;

            // Make sure all indexes are retrieved and wait until the process is ready. 
            state.Source.Indexes.Ready.WaitOne();
            state.Target.Indexes.Ready.WaitOne();

            // Wait until all tables are retrieved and finished processing.
            state.Source.Tables.Ready.WaitOne();
            state.Target.Tables.Ready.WaitOne();

            // Wait until all views are retrieved and finished processing.
            state.Source.Views.Ready.WaitOne();
            state.Target.Views.Ready.WaitOne();

            // Ready to compare now. 
            var targetObjects = state.Target.Tables.Union(state.Target.Views).Select(t => t.Value).ToArray();
            // Go through all source objects.
            foreach (var srcDetail in state.Source.Tables.Union(state.Source.Views).OrderBy(t => t.Value))
            {
                Dictionary<string, string> sourceDetails;
                state.Source.Indexes.TryGetValue(srcDetail.Value, out sourceDetails);

                Dictionary<string, string> targetDetails;
                state.Target.Indexes.TryGetValue(srcDetail.Value, out targetDetails);

                // A source object with no indexes is skipped entirely, even when the target object
                // has some.
                if (sourceDetails != null)
                {
                    if (targetDetails == null)
                    {
                        // When the target has no indexes for this object, each source index is
                        // reported missing, but only if the object itself exists on the target.
                        if (targetObjects.Contains(srcDetail.Value))
                        {
                            foreach (var item in sourceDetails)
                            {
                                ret &= Logger.CompareResult(state, srcDetail.Value, "Missing Indexes (" + item.Key + ")");
                            }
                        }
                    }
                    else
                    {
                        bool passed = true;
                        foreach (KeyValuePair<string, string> item in sourceDetails)
                        {
                            // A null definition is treated as empty on both sides, so two nulls
                            // compare equal.
                            string sourceDef = item.Value ?? "";
                            if (!targetDetails.TryGetValue(item.Key, out string targetDef))
                            {
                                ret &= Logger.CompareResult(state, srcDetail.Value, "Missing Indexes (" + item.Key + ")");
                                passed = false;
                                continue;
                            }

                            targetDef = targetDef ?? "";
                            if (sourceDef != targetDef)
                            {
                                ret &= Logger.CompareResult(state, srcDetail.Value, "Index Definition (" + item.Key + ")", sourceDef, targetDef);
                                passed = false;
                            }
                        }

                        // One success line is logged per object, and only when every source index
                        // matched.
                        if (passed)
                            ret &= Logger.CompareResult(state, srcDetail.Value, true);
                    }
                }
            }
            return ret;
        }

        private void GetIndexes(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                string sqlToUse;
                // Picks the query by compatibility level: 100 and up, then 80 to 99, then anything
                // lower.
                if (dbState.Compatibility >= 100)
                {
                    sqlToUse = sqlIndexKeys100;
                }
                else if (dbState.Compatibility >= 80)
                {
                    sqlToUse = sqlIndexKeys80;
                }
                else
                {
                    sqlToUse = sqlIndexKeys70;
                }

                using (var comm = new OleDbCommand(sqlToUse, conn))
                {
                    Config.ConfigureCommand(comm);
                    using (OleDbDataReader rdr = comm.ExecuteReader())
                    {
                        int[] lengths = WriteHeaders(logWriter, rdr);
                        // A prevId of 0 means no index has been started yet. curParentName,
                        // curIndexName and curFilterDefinition describe the index whose columns
                        // are collecting in fieldList.
                        int prevId = 0;
                        string curParentName = null;
                        string curIndexName = null;
                        string curFilterDefinition = "";
                        string filterDefinition = "";
                        StringBuilder fieldList = new StringBuilder();
                        
                        while (rdr.Read())
                        {
                            WriteRecords(logWriter, lengths, rdr, dbState);

                            int curId     = GetInt32(rdr, "id");
                            string parentName = GetString(rdr, "parent_name");
                            string indexName  = GetString(rdr, "index_name");
                            string fieldName  = GetString(rdr, "name");
                            int keyNo    = GetInt32(rdr, "keyno");
                            bool isDesc       = GetBool(rdr, "isDescending");
                            filterDefinition = GetString(rdr, "filter_definition");

                            // A new index begins when the object id or the index name changes;
                            // rows arrive grouped because of the ORDER BY. Before switching, the
                            // finished index is stored under its object.
                            if (prevId != curId || curIndexName != indexName)
                            {
                                if (prevId != 0)
                                {
                                    if (! dbState.Indexes.TryGetValue(curParentName, out Dictionary<string,string> index))
                                    {
                                        index = new Dictionary<string, string>();
                                        dbState.Indexes[curParentName] = index;
                                    }

                                    // Every column is appended with a leading ", ", so
                                    // Substring(2) drops the first separator. For keys A ascending
                                    // and B descending with no filter, fieldList holds ", A, B
                                    // DESC" and the stored value is "A, B DESC". A filter adds "
                                    // WHERE " plus the cleaned filter text.
                                    index[curIndexName] = fieldList.ToString().Substring(2) + (curFilterDefinition == "" ? "" : " WHERE " + Clean(curFilterDefinition));
                                }
                                prevId = curId;
                                curIndexName = indexName;
                                // The object name comes from ResolveObjectName on the id rather
                                // than from the parent_name column, so the key lines up with the
                                // names Compare takes from the table and view maps. A null result
                                // stops the whole load with an exception.
                                curParentName = dbState.ResolveObjectName(curId);
                                if (curParentName == null)
                                {
                                    throw new ArgumentException(string.Format("Index without table or view: {0} parentId {1}", indexName, curId));
                                }

                                // The filter is taken from the first row of the index, since it
                                // comes from sys.indexes and is the same on every key row.
                                curFilterDefinition = filterDefinition;
                                fieldList.Length = 0;
                            }
                            fieldList.Append(", " + fieldName);
                            if (isDesc)
                                fieldList.Append(" DESC");
                        }

                        // The last index has no following row to trigger its store, so it is
                        // flushed here. With no rows at all, prevId stays 0 and nothing is stored.
                        if (prevId != 0)
                        {
                            if (! dbState.Indexes.TryGetValue(curParentName, out Dictionary<string,string> idx))
                            {
                                idx = new Dictionary<string, string>();
                                dbState.Indexes[curParentName] = idx;
                            }

                            idx[curIndexName] = fieldList.ToString().Substring(2) + (curFilterDefinition.Length == 0 ? string.Empty : " WHERE " + Clean(curFilterDefinition));
                        }
                    }
                }
            }
            // Signals Compare, and any other waiter, that this side's index map is complete.
            dbState.Indexes.Ready.Set();
        }
    }
}
