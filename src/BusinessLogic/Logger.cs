/*
 * Writes comparison verdicts to both the console and the run's result log, and keeps the OK,
 * missing and different totals that WriteSummary prints. Each write to the result log happens
 * inside a lock on that writer, because worker threads also write to it. The same lock guards the
 * counters and the console colour changes. The counters are static, so they accumulate over every
 * run in the same process.
 */
using System;
using System.Text;
using LogConsole;

namespace MetadataCompare.BusinessLogic
{
    public static class Logger
    {
        private const int LENGTH_SUMMARY_LINE = 200;

        public static void WriteLine(GlobalState state, string text = "")
        {
            // The console write is outside the lock, so console order and file order may differ
            // between threads.
            FastConsole.WriteLine(text);
            lock (state.ResultLogWriter)
            {
                state.ResultLogWriter.WriteLine(text);
            }
        }

        public static void WriteSummary(GlobalState state)
        {
            WriteLine(state, "");
            WriteLine(state, "-----------------------------------");
            // "n0" adds group separators, e.g. 12345 shows as "12,345" in an English culture, and
            // the result is padded to 7 characters.
            WriteLine(state, "- OK                  : " + (ObjectsOk).ToString("n0").PadLeft(7));
            WriteLine(state, "- Missing In Target   : " + (MissingInTarget).ToString("n0").PadLeft(7));
            WriteLine(state, "- Different In Target : " + (DifferentInTarget).ToString("n0").PadLeft(7));
            WriteLine(state, "-----------------------------------");
        }

        /// <summary>
        /// Changed only inside the ResultLogWriter lock in CompareResult.
        /// </summary>
        private static int ObjectsOk = 0;
        private static int MissingInTarget = 0;
        private static int DifferentInTarget = 0;
        /// <summary>
        /// Name widths: 100 in the file, followed by a tab, and 80 on the console.
        /// </summary>
        private static int padFile = 100;
        private static int padConsole = 80;

        /// <summary>
        /// Reports an existence check. A true result counts as OK and prints the source text if
        /// given, else "OK". A false result counts as Missing In Target and prints the source on an
        /// extra indented line. The return value equals result.
        /// </summary>
        public static bool CompareResult(GlobalState state, string objectName, bool result, object source = null)
        {
            bool ok = true;
            lock (state.ResultLogWriter)
            {
                FastConsole.Write(" " + objectName.PadRight(padConsole) + " ");
                state.ResultLogWriter.Write(" " + objectName.PadRight(padFile) + "\t");
                if (result)
                {
                    ObjectsOk++;
                    FastConsole.ForegroundColor = ConsoleColor.Green;
                    if (source != null)
                    {
                        FastConsole.WriteLine(" " + source);
                        state.ResultLogWriter.WriteLine(" " + source);
                    }
                    else
                    {
                        FastConsole.WriteLine(" OK");
                        state.ResultLogWriter.WriteLine(" OK");
                    }
                    FastConsole.ForegroundColor = ConsoleColor.Gray;
                }
                else
                {
                    ok = false;
                    MissingInTarget++;
                    FastConsole.ForegroundColor = ConsoleColor.Red;
                    FastConsole.WriteLine(" Missing In Target");
                    state.ResultLogWriter.WriteLine(" Missing In Target");
                    FastConsole.ForegroundColor = ConsoleColor.Gray;
                    if (source != null)
                    {
                        FastConsole.ForegroundColor = ConsoleColor.Yellow;
                        FastConsole.WriteLine("       " + source);
                        state.ResultLogWriter.WriteLine("\t"+source);
                        FastConsole.ForegroundColor = ConsoleColor.Gray;
                    }
                }
            }
            return ok;
        }
        /// <summary>
        /// Reports a content check. Only the exact string "OK" counts as OK. Any other text is
        /// printed as the reason and counted as Different In Target, followed by a diff excerpt
        /// when either side is given; a null side compares as empty text.
        /// </summary>
        public static bool CompareResult(GlobalState state, string objectName, string result, object source = null, object target = null)
        {
            bool ok = true;
            lock (state.ResultLogWriter)
            {
                FastConsole.Write(" " + objectName.PadRight(padConsole) + " ");
                state.ResultLogWriter.Write(" " + objectName.PadRight(padFile) + "\t");
                if (result == "OK")
                {
                    ObjectsOk++;
                    FastConsole.ForegroundColor = ConsoleColor.Green;
                    FastConsole.WriteLine(" OK");
                    state.ResultLogWriter.WriteLine(" OK");
                    FastConsole.ForegroundColor = ConsoleColor.Gray;
                }
                else
                {
                    ok = false;
                    DifferentInTarget++;
                    FastConsole.ForegroundColor = ConsoleColor.Red;
                    FastConsole.WriteLine(" "+result);
                    state.ResultLogWriter.WriteLine(" " + result);
                    FastConsole.ForegroundColor = ConsoleColor.Gray;
                    if (source != null || target != null)
                    {
                        string sourceText = "";
                        string targetText = "";
                        if (source != null)
                        {
                            sourceText = source.ToString();
                        }
                        if (target != null)
                        {
                            targetText = target.ToString();
                        }
                        FastConsole.ForegroundColor = ConsoleColor.Yellow;
                        string strResult = Compare(sourceText, targetText);
                        FastConsole.WriteMultiLine(strResult);
                        state.ResultLogWriter.WriteLine("-" + strResult);
                        FastConsole.ForegroundColor = ConsoleColor.Gray;
                    }
                }
            }
            return ok;
        }
        /// <summary>
        /// Finds the first index where the texts differ and returns three lines: a "|" marker at
        /// that column, then up to 200 characters of source and of target. If one text is a prefix
        /// of the other, the difference sits at the end of the shorter; equal texts return null.
        /// Example: "ABCD" and "ABXD" give the marker "  |".
        /// </summary>
        public static string Compare(string sourceDefinition, string targetDefinition)
        {
            char[] sourceChars = sourceDefinition.ToCharArray();
            char[] targetChars = targetDefinition.ToCharArray();
            int sourceLen = sourceChars.Length;
            int targetLen = targetChars.Length;
            int minLen = Math.Min(sourceLen, targetLen);

            int difPos = -1;            
            for (int i=0; i < minLen; i++)
            {
                if (sourceChars[i] != targetChars[i])
                {
                    difPos = i;
                    break;
                }
            }
            if (difPos == -1)
            {
                if (sourceLen == targetLen)
                {
                    return null; // Equal => no difference
                }
                else
                {
                    difPos = Math.Min(sourceLen, targetLen);
                }
            }

            // difPos never exceeds minLen, so start comes out 0 and both excerpts begin at the
            // first character.
            var start = Math.Max(0, difPos - minLen);

            var line1 = generateSummary(sourceChars, start);
            var line2 = generateSummary(targetChars, start);

            StringBuilder res = new StringBuilder();
            // The marker column is capped at 199 so the "|" stays within the 200-character
            // excerpt; a difference further right is marked at the last column.
            res.AppendLine(new string(' ', Math.Max(0, Math.Min(difPos, LENGTH_SUMMARY_LINE-1))) + "|");
            res.AppendLine(line1);
            res.AppendLine(line2);
            return res.ToString();
        }

        private static string generateSummary(char[] text, int back)
        {
            // Math.Max(0, …) keeps the length non-negative when back lies past the end of the
            // text.
            return new string(text, back, Math.Min(LENGTH_SUMMARY_LINE, Math.Max(0, (text.Length - back))));       
        }

    }
}
