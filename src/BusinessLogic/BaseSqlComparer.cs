/*
 * Base for the comparers that read metadata over OleDb from a source and a target database, write
 * it to fixed-width text logs and then compare it. MetadataComparer sets OutputPath, opens the log
 * writers with GetSourceStreamWriter and GetTargetStreamWriter, and calls the abstract QueryData
 * and Compare. Helpers read typed column values and tolerate NULLs. WriteHeaders computes column
 * widths that WriteRecords reuses for each row, so both must be used on the same reader, headers
 * first. RunInParallel runs tasks on their own threads with one retry each. Clean normalizes SQL
 * text (comments removed, whitespace collapsed, uppercased) so definitions can be compared as
 * strings.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

namespace MetadataCompare.BusinessLogic
{
    public abstract class BaseSqlComparer
    {
        /// <summary>
        /// Negative widths mark columns with special handling. WriteHeaders stores them in place of
        /// a width, and WriteRecords uses their absolute value: -1 hides the column, while -20 and
        /// -40 give fixed widths of 20 and 40 whatever the header name's length.
        /// </summary>
        private const int USE_INT_IF_NEEDED = -1;
        private const int USE_INT_NO_SPACE = -20;
        private const int USE_SPECIAL_COLLATION = -40;
        /// <summary>
        /// Upper bound on a width taken from the schema; a header name longer than this still
        /// widens its column.
        /// </summary>
        private const int MAX_HEADER_LENGTH = 40;

        /// <summary>
        /// Folder that holds the Source and Target subfolders; it must be set before any
        /// Get...StreamWriter call.
        /// </summary>
        public string OutputPath { get; set; }

        /// <summary>
        /// Called on a thread-pool thread with writers for this comparer's source and target log
        /// files, and those writers are disposed as soon as it returns.
        /// </summary>
        public abstract void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter);
        /// <summary>
        /// Called on the run's main thread, possibly while QueryData is still running;
        /// MetadataComparer ignores the returned flag.
        /// </summary>
        public abstract bool Compare(GlobalState state);


        /// <summary>
        /// Looks up the column by name on every call and maps DBNull to an empty string, so NULL
        /// and empty text read alike.
        /// </summary>
        protected string GetString(OleDbDataReader reader, string name)
        {
            int index = reader.GetOrdinal(name);
            if (reader.IsDBNull(index))
                return String.Empty;
            return reader.GetString(index);
        }

        /// <summary>
        /// Unpacks a binary column into bits, least significant bit of each byte first: bytes 0x05
        /// 0x01 give 16 entries, with indexes 0, 2 and 8 true. At most 128 bytes (1024 bits) are
        /// read, and DBNull yields null rather than an empty array.
        /// </summary>
        protected bool[] GetBitmap(OleDbDataReader reader, string name)
        {
            var indexOfName = reader.GetOrdinal(name);
            if (reader.IsDBNull(indexOfName)) return null;
            const int max = 128;
            byte[] buffer = new byte[max];
            // GetBytes returns the count actually copied, so the length is a multiple of 8, and an
            // empty value gives a zero-length array.
            bool[] result = new bool[(int)(reader.GetBytes(indexOfName, 0, buffer, 0, max) * 8)];
            // setter walks the masks 1, 2, 4 … 128 within buffer[index]; on reaching 256 it resets
            // to 1 and moves to the next byte.
            int setter = 1, index = 0;
            for (int bit = 0; bit < result.Length; bit++)
            {
                result[bit] = ((buffer[index] & setter) != 0);
                setter <<= 1;
                if (setter == 256)
                {
                    setter = 1;
                    index++;
                }
            }
            return result;
        }

        /// <summary>
        /// Convert.ToInt32 accepts any numeric provider type and throws OverflowException outside
        /// the int range; DBNull reads as 0, so NULL cannot be told from a real zero.
        /// </summary>
        protected int GetInt32(OleDbDataReader reader, string name)
        {
            var index = reader.GetOrdinal(name);
            if (reader.IsDBNull(index))
            {
                return 0;
            }

            return Convert.ToInt32(reader.GetValue(index));
        }

        /// <summary>
        /// Same NULL-to-zero rule as GetInt32, widened to long.
        /// </summary>
        protected long GetInt64(OleDbDataReader reader, string name)
        {
            var index = reader.GetOrdinal(name);
            if (reader.IsDBNull(index))
            {
                return 0;
            }
            return Convert.ToInt64(reader.GetValue(index));
        }

        /// <summary>
        /// Any non-null value whose text is not exactly "0" counts as true: 1 and -1 give true, 0
        /// gives false, and DBNull gives false.
        /// </summary>
        protected bool GetBool(OleDbDataReader reader, string name)
        {
            var index = reader.GetOrdinal(name);
            if (reader.IsDBNull(index))
            {
                return false;
            }
            return reader.GetValue(index).ToString() != "0";
        }

        /// <summary>
        /// Computes a display width per column from the schema, writes a three-line header (dashes,
        /// names, dashes) and returns the widths for WriteRecords to use with the same reader.
        /// </summary>
        protected int[] WriteHeaders(StreamWriter streamWriter, OleDbDataReader reader)
        {
            var schemaTable = reader.GetSchemaTable();

            // Indexed by reader ordinal; the inner loop finds each field's schema row by matching
            // the column name.
            int[] lengths = new int[schemaTable.Rows.Count];

            for (int i = 0; i < reader.FieldCount; i++)
            {
                foreach (DataRow row in schemaTable.Rows)
                {
                    if (row["ColumnName"].ToString() == reader.GetName(i))
                    {
                        // Name rules win over data type: id is hidden, uid, schema_id and rowcnt
                        // get width 20, and collation gets 40.
                        if (reader.GetName(i) == "id")
                        {
                            lengths[i] = USE_INT_IF_NEEDED;
                        }
                        else if (reader.GetName(i) == "uid" || reader.GetName(i) == "schema_id" || reader.GetName(i) == "rowcnt")
                        {
                            lengths[i] = USE_INT_NO_SPACE;
                        }
                        else if (reader.GetName(i) == "collation")
                        {
                            lengths[i] = USE_SPECIAL_COLLATION;
                        }
                        else if (row["DataType"].ToString() == "System.String")
                        {
                            lengths[i] = Convert.ToInt32(row["ColumnSize"]);
                        }
                        else
                            lengths[i] = Convert.ToInt32(row["NumericPrecision"]);
                    }
                }
            }

            var line1 = new StringBuilder();
            var line2 = new StringBuilder();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (lengths[i] != USE_INT_IF_NEEDED) // Don't write the column "id"
                {
                    int colLength = lengths[i];
                    if (colLength < 0)
                    {
                        // use int, ignore length of header
                        colLength = -colLength;
                    }
                    else
                    {
                        // Max 40 characters wide
                        lengths[i] = Math.Max(Math.Min(MAX_HEADER_LENGTH, colLength), reader.GetName(i).Length);
                        // The clamped width is written back so that WriteRecords pads rows to
                        // match. For example, a varchar(128) column "name" becomes 40, and a
                        // char(1) column "type" becomes 4, its header's length.
                        colLength = lengths[i];
                    }

                    // One dash per character, plus one under the trailing "|", so the dashed lines
                    // match the name line in length.
                    line1.Append('-', colLength + 1);
                    line2.Append(reader.GetName(i).PadRight(colLength) + "|");
                }
            }

            streamWriter.WriteLine(line1.ToString());
            streamWriter.WriteLine(line2.ToString());
            streamWriter.WriteLine(line1.ToString());

            // Negative codes come back unchanged so WriteRecords can still tell the special
            // columns apart.
            return lengths;
        }

        /// <summary>
        /// Files are named OutputPath\Source\DbName.ComparerType_subType.txt (or without the
        /// subtype, or under \Target\), e.g. "db1.Tables.txt". FileMode.Create truncates an
        /// existing file, and the caller owns and must dispose the writer.
        /// </summary>
        internal StreamWriter GetSourceStreamWriter(DatabaseState dbState, string subType)
        {
            return new StreamWriter(new FileStream(OutputPath + @"\Source\" + dbState.DbName + "." + GetType().Name + "_" + subType + ".txt", FileMode.Create), Encoding.UTF8);
        }

        internal StreamWriter GetSourceStreamWriter(DatabaseState dbState)
        {
            return new StreamWriter(new FileStream(OutputPath + @"\Source\" + dbState.DbName + "." + GetType().Name + ".txt", FileMode.Create), Encoding.UTF8);
        }

        internal StreamWriter GetTargetStreamWriter(DatabaseState dbState)
        {
            return new StreamWriter(new FileStream(OutputPath + @"\Target\" + dbState.DbName + "." + GetType().Name + ".txt", FileMode.Create), Encoding.UTF8);
        }

        /// <summary>
        /// Writes the reader's current row as one line using the widths from WriteHeaders. Strings
        /// are left-aligned and other values right-aligned. Padding never truncates, so a value
        /// wider than its column shifts the rest of the line.
        /// </summary>
        protected void WriteRecords(StreamWriter streamWriter, int[] lengths, OleDbDataReader reader, DatabaseState dbState = null)
        {
            for (int colIndex = 0; colIndex < reader.FieldCount; colIndex++)
            {
                int length = lengths[colIndex];
                if (length != USE_INT_IF_NEEDED)
                {
                    if (length < 0)
                    {
                        length = -length;
                        // With a DatabaseState, uid is shown as the resolved user name while
                        // schema_id falls through and prints its number; without one, both uid and
                        // schema_id become blank cells.
                        if (dbState != null)
                        {
                            if (reader.GetName(colIndex) == "uid")
                            {
                                streamWriter.Write(
                                    dbState.ResolveUserId(Convert.ToInt32(reader.GetValue(colIndex)))
                                        .PadLeft(length) + "|");
                                continue;
                            }
                        }
                        else
                        {
                            if (reader.GetName(colIndex) == "uid" || reader.GetName(colIndex) == "schema_id")
                            {
                                // PadLeft(length + 1) on "|" yields length spaces and then the
                                // separator, the same as a NULL cell.
                                streamWriter.Write("|".PadLeft(length + 1));
                                continue;
                            }
                        }
                    }

                    string value;
                    if (reader.IsDBNull(colIndex))
                    {
                        value = new string(' ', length) + "|";
                    }
                    else
                    {
                        var o = reader.GetValue(colIndex);
                        var s = o as string;
                        if (s != null)
                        {
                            value = s.PadRight(length) + "|";
                        }
                        else
                        {
                            var bytes = o as byte[];
                            if (bytes != null)
                            {
                                // Binary values print as dash-separated hex pairs, e.g. bytes 1,
                                // 10, 255 become "01-0A-FF".
                                value = BitConverter.ToString(bytes).PadLeft(length) + "|";
                            }
                            else
                            {
                                value = o.ToString().PadLeft(length) + "|";
                            }
                        }
                    }

                    streamWriter.Write(value);
                }
            }
            streamWriter.WriteLine();
        }

        /// <summary>
        /// Starts one dedicated thread per task and then joins every thread before returning, so
        /// all tasks have ended by the time this returns or throws.
        /// </summary>
        protected void RunInParallel(params TaskDelegate[] tasks)
        {
            Thread[] threads = new Thread[tasks.Length];
            int index = 0;

            try
            {
                // Launch each task in its own thread
                foreach (var task in tasks)
                {
                    // Names alternate by position: tasks 0, 1, 2 run as SourceConnectionWorker0,
                    // TargetConnectionWorker1, SourceConnectionWorker2.
                    threads[index] = new Thread(this.RetryTask) { Name = (index % 2 == 0 ? "SourceConnectionWorker" : "TargetConnectionWorker") + index };
                    threads[index].Start(task);
                    index++;
                }
            }
            finally
            {
                // Wait for all the tasks to finish.
                index = 0;
                foreach (var task in tasks)
                { 
                    threads[index++].Join();
                }
            }
            // A task that failed its last try fails the comparer's query, on the caller's thread
            if (taskError != null)
            {
                // ExceptionDispatchInfo rethrows with the worker's original stack trace kept.
                ExceptionDispatchInfo.Capture(taskError).Throw();
            }
        }

        /// <summary>
        /// Written by a worker whose last attempt failed and read after all joins; if several fail,
        /// the last write wins.
        /// </summary>
        private Exception taskError;

        /// <summary>
        /// Runs a task at most twice. The first failure is logged to the console and retried, the
        /// second is stored in taskError, and success on either attempt ends the loop. The task
        /// reruns from the start, so it must tolerate repeating work done before the failure.
        /// </summary>
        private void RetryTask(object state)
        {
            int maxRetry = 2;
            while (maxRetry>0)
            {
                maxRetry--;
                try
                {

                    ((TaskDelegate)state)();
                }
                catch (Exception ex)
                {
                    if (maxRetry == 0)
                    {
                        taskError = ex;
                        return;
                    }
                    LogConsole.FastConsole.WriteLine(ex.GetType().Name + ": " + ex.Message);
                    LogConsole.FastConsole.WriteLine("Retrying...");
                    continue;
                }

                break;
            }
        }
        protected delegate void TaskDelegate();

        protected string Clean(string code)
        {
            code = code.Replace('(',' ');
            code = code.Replace(')', ' ');
            code = code.Replace('[', ' ');
            code = code.Replace(']', ' ');
            code = code.Replace('"', ' ');
            code = code.Replace('.', ' ');
            code = code.Replace('\t', ' ');
            bool inComment=false;
            StringBuilder result = new StringBuilder();
            // Splitting on both \n and \r with RemoveEmptyEntries treats CRLF as one break and
            // drops blank lines.
            foreach (string line in code.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var cleaned = Clean(line, ref inComment);
                if (cleaned.Length > 0)
                {
                    // Sometimes we format a comma with no space after
                    // other times we don't need to format. Take care of inserting space 
                    // when the next character is not a "no space needed" one
                    if (result.Length > 0 && noSpaceNeeded.IndexOf(result[result.Length - 1]) == -1 && noSpaceNeeded.IndexOf(cleaned[0]) == -1)
                    {
                        // For example, lines "SELECT A," and "B" join as "SELECT A,B", while
                        // "SELECT A" and "FROM T" join with one space.
                        result.Append(' ');
                    }
                    result.Append(cleaned);
                }
            }
            // TrimEnd removes a trailing space left when the last line ended in whitespace.
            return result.ToString().TrimEnd();
        }

        /// <summary>
        /// Characters around which whitespace is dropped and across which lines are joined without
        /// a space.
        /// </summary>
        const string noSpaceNeeded = "()[]{}/\\<>+-*=%&$#?!@'\".,;";

        /// <summary>
        /// Works one character behind: each character waits in last and is appended, uppercased,
        /// only once the next character shows it is neither a redundant space nor a comment start.
        /// Example: "  select  x ,y" gives "SELECT X,Y".
        /// </summary>
        public string Clean(string line, ref bool inComment)
        {
            var result = new StringBuilder(line.Length);
            //some adjustment to make text comparison easier
            char last = '\0';
            char c;
            bool inString = false;
            foreach (char thisChar in line.ToCharArray())
            {
                //newline and tab -> space
                c = thisChar;

                if (inComment)
                {
                    if (last == '*' && c == '/')
                    {
                        c = '\0';
                        inComment = false;
                    }
                }
                else
                {
                    switch (c)
                    {
                        case '\t':
                        case '\r':
                        case '\n':
                            c = ' ';
                            break;
                    }
                    //we will strip all whitespace which immediately follows sql syntax token
                    if (c == '\'')
                    {
                        inString = !inString;
                    }
                    if (last == ' ' && c == ' ')
                    {
                        // Runs of spaces collapse to one.
                        continue;
                    }
                    else if (last == ' ' && noSpaceNeeded.IndexOf(c) != -1)
                    {
                        // A space before a no-space character is discarded by replacing the
                        // pending space with that character.
                        last = c;
                        continue;
                    }
                    else if (noSpaceNeeded.IndexOf(last) != -1 && c == ' ')
                    {
                        // A space after a no-space character is skipped, so ", y" becomes ",y".
                        continue;
                    }
                    //single-line comment start
                    else if (!inString && last == '-' && c == '-')
                    {
                        // Returning here drops the pending first '-' and the rest of the line;
                        // inComment is untouched, so the next line starts normally.
                        return result.ToString();
                    }
                    //multi-line comment start
                    else if (!inString && last == '/' && c == '*')
                    {
                        // The pending '/' is replaced by '\0' so it is never written, and
                        // inComment carries into later lines through the ref parameter.
                        c = '\0';
                        inComment = true;
                    }
                    else
                    {
                        // '\0' means no pending character: the line's start, or just after a block
                        // comment opened or closed.
                        if (last != '\0')
                        {
                            // Don't start with a space
                            if (last != ' ' || result.Length > 0)
                            {
                                result.Append(char.ToUpperInvariant(last));
                            }
                        }
                    }
                }
                last = c;
            }

            // Flushes the last pending character unless the line ended inside a comment; a
            // trailing space is flushed too.
            if (!inComment && last != '\0')
            {
                result.Append(char.ToUpperInvariant(last));
            }
            return result.ToString();
        }
    }
}
