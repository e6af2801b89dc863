/*
 * Reads primary key columns from the source and target databases in parallel and checks, per table
 * or view, that both sides have the same ordered key column list. GetPKs stores one
 * comma-separated column string per object name in DatabaseState.PKs. To turn the parent object id
 * into the name used by the table and view maps, it waits on the Tables and Views Ready events of
 * its own side. Compare waits on tables, views and primary keys for both sides, then walks the
 * source objects by name.
 */
using System;
using System.Linq;
using System.Data.OleDb;
using System.IO;
using System.Text;

namespace MetadataCompare.BusinessLogic.SqlComparer
{
    public class PrimaryKey : BaseSqlComparer
    {
        /// <summary>
        /// When set, only primary keys backed by the clustered index (indid 1) are read, so
        /// nonclustered primary keys are ignored on both sides.
        /// </summary>
        private readonly bool skipNonClusteredPrimarykeys;

        #region SQL Code

        /// <summary>
        /// Joins each primary key constraint row to the index that shares its name on the parent
        /// object, then lists the key columns with their direction. The ordering keeps the rows of
        /// one constraint together and in key order.
        /// </summary>
        private const string sqlPrimaryKeys80 = @"
select o.id, o.parent_obj, o.name parent_name, c.name, k.keyno, INDEXKEY_PROPERTY(k.id, k.indid, k.keyno,'IsDescending') isDescending 
from dbo.sysobjects o WITH (NOLOCK)
inner join dbo.sysindexes i WITH (NOLOCK) on i.id = o.parent_obj and i.name = o.name
inner join dbo.sysindexkeys k WITH (NOLOCK) on  k.id = i.id and i.indid = k.indid
inner join dbo.syscolumns c WITH (NOLOCK) on c.id = i.id and c.colid = k.colid
where 
o.xtype = 'pk'
and objectproperty( o.id, N'IsMSShipped' ) = 0
order by o.name, o.id, k.keyno";

        /// <summary>
        /// Same query with the descending flag fixed at 0.
        /// </summary>
        private const string sqlPrimaryKeys70 = @"
select o.id, o.parent_obj, o.name parent_name, c.name, k.keyno, 0 isDescending 
from dbo.sysobjects o WITH (NOLOCK)
inner join dbo.sysindexes i WITH (NOLOCK) on i.id = o.parent_obj and i.name = o.name
inner join dbo.sysindexkeys k WITH (NOLOCK) on  k.id = i.id and i.indid = k.indid
inner join dbo.syscolumns c WITH (NOLOCK) on c.id = i.id and c.colid = k.colid
where 
o.xtype = 'pk'
and objectproperty( o.id, N'IsMSShipped' ) = 0
order by o.name, o.id, k.keyno";

        /// <summary>
        /// This variant and the next are restricted to i.indid = 1 and are used when
        /// skipNonClusteredPrimarykeys is set.
        /// </summary>
        private const string sqlPrimaryKeys80OnlyClustered = @"
select o.id, o.parent_obj, o.name parent_name, c.name, k.keyno, INDEXKEY_PROPERTY(k.id, k.indid, k.keyno,'IsDescending') isDescending 
from dbo.sysobjects o WITH (NOLOCK)
inner join dbo.sysindexes i WITH (NOLOCK) on i.id = o.parent_obj and i.name = o.name
inner join dbo.sysindexkeys k WITH (NOLOCK) on  k.id = i.id and i.indid = k.indid
inner join dbo.syscolumns c WITH (NOLOCK) on c.id = i.id and c.colid = k.colid
where 
o.xtype = 'pk'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and i.indid = 1
order by o.name, o.id, k.keyno";

        private const string sqlPrimaryKeys70OnlyClustered = @"
select o.id, o.parent_obj, o.name parent_name, c.name, k.keyno, 0 isDescending 
from dbo.sysobjects o WITH (NOLOCK)
inner join dbo.sysindexes i WITH (NOLOCK) on i.id = o.parent_obj and i.name = o.name
inner join dbo.sysindexkeys k WITH (NOLOCK) on  k.id = i.id and i.indid = k.indid
inner join dbo.syscolumns c WITH (NOLOCK) on c.id = i.id and c.colid = k.colid
where 
o.xtype = 'pk'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and i.indid = 1
order by o.name, o.id, k.keyno";


        #endregion

        public PrimaryKey(bool skipNonClusteredPrimarykeys)
        {
            this.skipNonClusteredPrimarykeys = skipNonClusteredPrimarykeys;
        }

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => GetPKs(state.Source, sourceLogWriter),
                () => GetPKs(state.Target, targetLogWriter));
        }

        public override bool Compare(GlobalState state)
        {
            bool Ret = true;

            state.Source.Tables.Ready.WaitOne();
            state.Target.Tables.Ready.WaitOne();
            state.Source.Views.Ready.WaitOne();
            state.Target.Views.Ready.WaitOne();
            state.Source.PKs.Ready.WaitOne();
            state.Target.PKs.Ready.WaitOne();
            
            var targetObjects = state.Target.Tables.Union(state.Target.Views).Select(t => t.Value).ToArray();
            foreach (var srcDetail in state.Source.Tables.Union(state.Source.Views).OrderBy(t => t.Value))
            {
                // These two object names are skipped whatever either side holds.
                if (srcDetail.Value == "[dbo].[dtproperties]" || srcDetail.Value == "[dbo].[sysdiagrams]") continue;

                // Source part.
                state.Source.PKs.TryGetValue(srcDetail.Value, out string sourceDetails);
                
                // Target part.
                state.Target.PKs.TryGetValue(srcDetail.Value, out string targetDetails);

                // Objects with no primary key on either side produce no line at all.
                if (sourceDetails != null || targetDetails != null)
                {
                    // A key missing on the target is reported only when the object itself exists
                    // there.
                    if (targetDetails == null)
                    {
                        if (targetObjects.Contains(srcDetail.Value))
                            Ret &= Logger.CompareResult(state, srcDetail.Value, false);
                    }
                    else
                    {
                        // A key present only on the target reaches here with a null source string.
                        // That string becomes empty, so it is reported as a PK Definition mismatch
                        // against the target's columns.
                        sourceDetails = sourceDetails ?? "";
                        targetDetails = targetDetails ?? "";
                        if (sourceDetails != targetDetails)
                        {
                            Ret &= Logger.CompareResult(state, srcDetail.Value, "PK Definition", sourceDetails, targetDetails);
                        }
                        else
                        {
                            Ret &= Logger.CompareResult(state, srcDetail.Value, true);
                        }
                    }
                }
            }
            return Ret;
        }

        private void GetPKs(DatabaseState dbState, StreamWriter logWriter)
        {
            bool calledWaitOne = false;
            bool calledWaitOneViews = false;
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();
                string sqlToUse;
                // Uses the OnlyClustered variants when skipping nonclustered keys, and the 70
                // variants for compatibility 70 or lower.
                if (skipNonClusteredPrimarykeys)
                {
                    if (dbState.Compatibility <= 70)
                    {
                        sqlToUse = sqlPrimaryKeys70OnlyClustered;
                    }
                    else
                    {
                        sqlToUse = sqlPrimaryKeys80OnlyClustered;
                    }
                }
                else if (dbState.Compatibility <= 70)
                {
                    sqlToUse = sqlPrimaryKeys70;
                }
                else
                {
                    sqlToUse = sqlPrimaryKeys80;
                }

                using (var comm = new OleDbCommand(sqlToUse, conn))
                {
                    Config.ConfigureCommand(comm);
                    using (OleDbDataReader rdr = comm.ExecuteReader())
                    {
                        int[] lengths = WriteHeaders(logWriter, rdr);
                        int prevId = 0;
                        string curParentName = null;
                        StringBuilder fieldList = new StringBuilder();
                        while (rdr.Read())
                        {
                            WriteRecords(logWriter, lengths, rdr, dbState);

                            int curId = GetInt32(rdr, "id");
                            int parentObj = GetInt32(rdr, "parent_obj");
                            string parentName = GetString(rdr, "parent_name");
                            string columnName = GetString(rdr, "name");
                            GetInt32(rdr, "keyno");
                            bool isDesc = GetBool(rdr, "isDescending");

                            // A change of constraint id ends the previous key, which is stored
                            // under the name resolved for its parent.
                            if (prevId != curId)
                            {
                                if (prevId != 0)
                                {
                                    dbState.PKs[curParentName] = fieldList.ToString().Substring(2);
                                }
                                prevId = curId;
                                // The table map is filled elsewhere, so the first key waits for it
                                // once, and the flag keeps later keys from waiting again. With no
                                // primary key rows, the wait never happens.
                                if (!calledWaitOne)
                                {
                                    dbState.Tables.Ready.WaitOne();
                                    calledWaitOne = true;
                                }
                                // The parent name is looked up in three steps. First come tables
                                // by parent id, then views, which are waited on only the first
                                // time a table lookup fails. Last is the parent_name column, which
                                // the query fills with the constraint's own name.
                                if (!dbState.Tables.TryGetValue(parentObj, out curParentName))
                                {
                                    if (!calledWaitOneViews)
                                    {
                                        dbState.Views.Ready.WaitOne();
                                        calledWaitOneViews = true;
                                    }
                                    if (!dbState.Views.TryGetValue(parentObj, out curParentName))
                                    {
                                        curParentName = parentName;
                                    }
                                }
                                fieldList.Length = 0;
                            }
                            // Columns are appended with a leading ", " that Substring(2) removes
                            // when the key is stored. For Id ascending and Date descending, the
                            // result is "Id, Date DESC".
                            fieldList.Append(", " + columnName);
                            if (isDesc)
                                fieldList.Append(" DESC");
                        }
                        // Stores the last key, which has no following row to close it.
                        if (prevId != 0)
                        {
                            dbState.PKs[curParentName] = fieldList.ToString().Substring(2);
                        }
                    }
                }
            }

            // Lets Compare proceed for this side.
            dbState.PKs.Ready.Set();
        }
    }
}
