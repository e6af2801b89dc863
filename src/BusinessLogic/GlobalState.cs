/*
 * Per-run state handed to every comparer: the shared result log and one DatabaseState each for
 * source and target.
 */
using System.IO;

namespace MetadataCompare.BusinessLogic
{
    public class GlobalState
    {
        public StreamWriter ResultLogWriter;
        
        public DatabaseState Source = new DatabaseState();
        public DatabaseState Target = new DatabaseState();
    }
}
