/*
 * Holds two static check flags and gives each command passed to ConfigureCommand a 1200-second
 * (20-minute) timeout.
 */
using System.Data.OleDb;

namespace MetadataCompare.BusinessLogic
{
    public static class Config
    {
        public static bool Check_IsAnsiNullsOn { get; set; }
        public static bool Check_IsQuotedIdentOn { get; set; }

        public static void ConfigureCommand(OleDbCommand command)
        {
            command.CommandTimeout = 1200;
        }

    }
}
