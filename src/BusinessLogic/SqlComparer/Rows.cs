/*
 * Compares the row counts of user tables between the source and target databases. QueryData first
 * reads the counts stored in sysindexes for both databases. Unless noCount is set, it then runs
 * count(1) on the source for tables whose stored counts differ, and puts the results in
 * Source.ActualRows. Compare reports equal stored counts as matches. For a differing table it
 * either reports the stored counts, or waits for the source count(1) result and compares that with
 * the target's stored count. Tables are keyed "[user].[name]" on both sides.
 */
namespace MetadataCompare.BusinessLogic.SqlComparer
{
    using System;
    using System.Data.OleDb;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using LogConsole;

    public class Rows : BaseSqlComparer
    {
        /// <summary>
        /// {0} receives the key after QuoteTableName. The result column is aliased rowcnt because
        /// GetRowsUsingCount reads it by that name.
        /// </summary>
        private const string sqlCount = @"select count(1) rowcnt from {0} WITH (NOLOCK)";

        /// <summary>
        /// Used only at compatibility level 70: this query reads i.rows, while sqlRows80 reads
        /// i.rowcnt, and both return it as rowcnt. Filtering on indid 0 or 1 picks the heap or
        /// clustered-index row, so each table yields one count.
        /// </summary>
        private const string sqlRows70 = @"
select o.uid, o.id, o.name, i.rows rowcnt
from sysindexes i WITH (NOLOCK)
inner join sysobjects o WITH (NOLOCK) on o.id = i.id
where o.type = 'U' 
and o.name <> 'dtproperties' 
and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and (i.indid = 0 or i.indid = 1)
order by o.name, o.uid";

        private const string sqlRows80 = @"
select o.uid, o.id, o.name, i.rowcnt
from sysindexes i WITH (NOLOCK)
inner join sysobjects o WITH (NOLOCK) on o.id = i.id
where o.type = 'U' 
and o.name <> 'dtproperties' 
and o.name <> 'sysdiagrams'
and objectproperty( o.id, N'IsMSShipped' ) = 0
and (i.indid = 0 or i.indid = 1)
order by o.name, o.uid";

        /// <summary>
        /// When true, no count(1) runs and Compare reports only the stored counts.
        /// </summary>
        private readonly bool noCount;

        public Rows(bool noCount)
        {
            this.noCount = noCount;
        }

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => { this.GetRows(state.Source, sourceLogWriter); },
                () => { this.GetRows(state.Target, targetLogWriter); }
            );

            if (!noCount)
            {
                ExecuteRowCountsIfNeeded(state);
            }
        }

        /// <summary>
        /// This has to fill ActualRows for every differing table that Compare will wait on. Compare
        /// polls that map for an entry and does not go on without one.
        /// </summary>
        public void ExecuteRowCountsIfNeeded(GlobalState state)
        {
            state.Source.Rows.Ready.WaitOne();
            state.Target.Rows.Ready.WaitOne();

            using (var logWriter = GetSourceStreamWriter(state.Source, "Count"))
            {
                Parallel.ForEach(
                    state.Source.Rows,
                    new ParallelOptions {MaxDegreeOfParallelism = 20},
                    source =>
                        {
                            long otherCount;
                            // Tables that exist only on the source get no count.
                            if (state.Target.Rows.TryGetValue(source.Key, out otherCount))
                            {
                                if (otherCount != source.Value)
                                {
                                    // This skips count(1) only when the source has more than 10000
                                    // rows and the target has 0. Source 5000 with target 0 is
                                    // counted, source 50000 with target 0 is not, and source 50000
                                    // with target 12 is counted. Compare applies the same test to
                                    // decide whether to wait.
                                    if (source.Value <= 10000 || otherCount != 0)
                                    {
                                        // execute
                                        {
                                            // ActualRows is written by up to 20 parallel workers
                                            // and read by Compare, so every access to it takes
                                            // this lock.
                                            lock (state.Source.ActualRows)
                                            {
                                                // The value -2 marks a count in progress, and
                                                // Compare keeps polling while it sees it.
                                                state.Source.ActualRows[source.Key] = new Tuple<long, string>(-2, "Executing");
                                            }

                                            // acquire a connection and count the source

                                            string error;
                                            // This runs outside the lock, so counts for different
                                            // tables proceed at the same time.
                                            long actualCount = this.GetRowsUsingCount(state, logWriter, source.Key, out error);

                                            // save

                                            lock (state.Source.ActualRows)
                                            {
                                                // A failed count is stored as -1 together with the
                                                // exception message.
                                                state.Source.ActualRows[source.Key] = new Tuple<long, string>(actualCount, error);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    );
            }
        }

        public override bool Compare(GlobalState state)
        {
            // wait untill ready

            state.Source.Rows.Ready.WaitOne();
            state.Target.Rows.Ready.WaitOne();

            bool ok = true;

            const int DisplayWidth = 72;

            // loop
            foreach (var kp in state.Source.Rows)
            {
                long otherCount;
                if (state.Target.Rows.TryGetValue(kp.Key, out otherCount))
                {
                    if (otherCount == kp.Value)
                    {
                        // Equal stored counts give a success line showing the source count with
                        // thousands separators, padded to 20 characters.
                        ok &= Logger.CompareResult(state, kp.Key, true, kp.Value.ToString("n0").PadLeft(20));
                    }
                    else
                    {
                        // difference

                        string error = "";
                        long action = 0;

                        // && binds before ||, so this branch is taken when the source has more
                        // than 10000 rows with a target of 0, or when noCount is set. These are
                        // exactly the tables that got no count(1), so waiting here would never
                        // end.
                        if (kp.Value > 10000 && otherCount == 0 || this.noCount)
                        {
                            // skip

                            if (action == -1)
                            {
                                ok &= Logger.CompareResult(
                                    state,
                                    kp.Key,
                                    "Rows don't match (Metadata Target:" + error + ")",
                                    kp.Value.ToString("n0").PadLeft(DisplayWidth),
                                    otherCount.ToString("n0").PadLeft(DisplayWidth));
                            }
                            else
                            {
                                // Reports the stored counts of both sides side by side, each
                                // padded to DisplayWidth.
                                if (otherCount != kp.Value)
                                {
                                    ok &= Logger.CompareResult(
                                        state,
                                        kp.Key,
                                        "Rows don't match (Source Metadata)",
                                        kp.Value.ToString("n0").PadLeft(DisplayWidth),
                                        otherCount.ToString("n0").PadLeft(DisplayWidth));
                                }

                            }
                        }
                        else
                        {
                            Tuple<long, string> countResult;
                            // Polls every 500 ms until the entry exists and no longer holds -2. It
                            // depends on ExecuteRowCountsIfNeeded having been run for this state.
                            while (true)
                            {
                                lock (state.Source.ActualRows)
                                {
                                    if (state.Source.ActualRows.TryGetValue(kp.Key, out countResult) && countResult.Item1 != -2)
                                    {
                                        break;
                                    }
                                }
                                Thread.Sleep(500);
                            }

                            long count = countResult.Item1;
                            error = countResult.Item2;

                            // ok better run a count

                            if (count != -1)
                            {
                                // If the counted source rows equal the target's stored count, the
                                // table is a match even though the stored counts differed.
                                if (count != otherCount)
                                {
                                    ok
                                        &= Logger.CompareResult(
                                        state,
                                        kp.Key,
                                        "Rows don't match (Count(*))",
                                        count.ToString("n0").PadLeft(DisplayWidth),
                                        otherCount.ToString("n0").PadLeft(DisplayWidth));
                                }
                                else
                                {
                                    ok &= Logger.CompareResult(state, kp.Key, true, kp.Value.ToString("n0").PadLeft(20));
                                }
                            }
                            else
                            {
                                // A count of -1 means count(1) failed, and error holds the
                                // exception message.
                                ok &= Logger.CompareResult(
                                    state,
                                    kp.Key,
                                    "Rows don't match (Count(*) Source:" + error + ")",
                                    kp.Value.ToString("n0").PadLeft(DisplayWidth),
                                    otherCount.ToString("n0").PadLeft(DisplayWidth));
                            }
                        }
                    }
                }
            }
            return ok;
        }

        private void GetRows(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                string sql;
                // Compatibility 70 selects the query that reads i.rows; every other level reads
                // i.rowcnt.
                if (dbState.Compatibility == 70)
                {
                    sql = sqlRows70;
                }
                else 
                {
                    sql = sqlRows80;
                }

                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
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

                            string tableName = GetString(rd, "name");
                            long rowCount = GetInt64(rd, "rowcnt");

                            // Same key format as Tables and Views. If a key repeats, the later row
                            // overwrites the earlier one.
                            dbState.Rows["[" + userName + "].[" + tableName + "]"] = rowCount;
                        }
                    }
                }
            }

            dbState.Rows.Ready.Set();
        }

        /// <summary>
        /// This always opens a new connection to the source database, so parallel workers never
        /// share a connection.
        /// </summary>
        private long GetRowsUsingCount(GlobalState state, StreamWriter logWriter, string tablename, out string error)
        {
            using (OleDbConnection conn = new OleDbConnection(state.Source.Conn))
            {
                conn.Open();

                // Failures while running the count become -1 plus a message. An error from
                // conn.Open above is outside this try and propagates.
                try
                {
                    using (OleDbCommand cmd = new OleDbCommand(string.Format(sqlCount, QuoteTableName(tablename)), conn))
                    {
                        Config.ConfigureCommand(cmd);
                        using (OleDbDataReader rd = cmd.ExecuteReader())
                        {
                            // Stays -1 if the query returns no row.
                            long result = -1;
                            error = "";

                            while (rd.Read())
                            {
                                result = GetInt64(rd, "rowcnt");
                            }

                            // The writer is shared by every parallel worker, so each line is
                            // written under its lock.
                            lock (logWriter)
                            {
                                logWriter.WriteLine(tablename.PadRight(80) + " " + result.ToString("n0").PadLeft(16));
                            }
                            return result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Escapes a "[user].[name]" key for use in SQL by doubling any "]" inside each part, so
        /// "[dbo].[a]b]" becomes "[dbo].[a]]b]". The split is at the first "].[", so a user name
        /// that contains that sequence is split early.
        /// </summary>
        private static string QuoteTableName(string tablename)
        {
            int separator = tablename.IndexOf("].[", StringComparison.Ordinal);
            // Keys that are not bracketed, or that have no separator after position 0, are
            // returned unchanged.
            if (separator < 1 || !tablename.StartsWith("[") || !tablename.EndsWith("]"))
            {
                return tablename;
            }

            string userName = tablename.Substring(1, separator - 1);
            // For "[dbo].[Orders]", the length is 14 and the separator is at 4. The user part is
            // Substring(1, 3) = "dbo", and the table part is Substring(7, 14-4-4 = 6) = "Orders".
            string tableName = tablename.Substring(separator + 3, tablename.Length - separator - 4);
            return "[" + userName.Replace("]", "]]") + "].[" + tableName.Replace("]", "]]") + "]";
        }
    }
}
