using System;
using System.Collections.Generic;

namespace LogConsole
{
    /// <summary>
    /// Console writer shared by the comparer threads: each thread gathers its line, with its colours,
    /// and writes it whole, so that lines of different threads do not interleave.
    /// </summary>
    public static class FastConsole
    {
        private static readonly object consoleLock = new object();

        [ThreadStatic]
        private static ConsoleColor? foregroundColor;

        [ThreadStatic]
        private static List<KeyValuePair<ConsoleColor, string>> pendingLine;

        public static ConsoleColor ForegroundColor
        {
            get { return foregroundColor ?? ConsoleColor.Gray; }
            set { foregroundColor = value; }
        }

        public static void Write(string text)
        {
            if (pendingLine == null)
            {
                pendingLine = new List<KeyValuePair<ConsoleColor, string>>();
            }
            pendingLine.Add(new KeyValuePair<ConsoleColor, string>(ForegroundColor, text));
        }

        public static void WriteLine(string text)
        {
            Write(text + Environment.NewLine);
            lock (consoleLock)
            {
                foreach (var part in pendingLine)
                {
                    Console.ForegroundColor = part.Key;
                    Console.Write(part.Value);
                }
                Console.ResetColor();
            }
            pendingLine.Clear();
        }

        public static void WriteMultiLine(string text)
        {
            // Logger.Compare gives null when both texts are equal
            if (text != null)
            {
                WriteLine(text.TrimEnd('\r', '\n'));
            }
        }
    }
}
