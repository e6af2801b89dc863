/*
 * Holds everything read from one database so the comparers can work on it. Each DictionaryAsync
 * field is filled by one loader, which then sets that field's Ready handle, and readers wait on
 * that handle before using the data. The connection string, name, server version, compatibility
 * and collations record where the data came from and choose between query variants. The two
 * resolver methods turn numeric ids into names. Each blocks until the loader of the collection it
 * reads has set its signal.
 */
using System.Collections.Generic;
using MetadataCompare.BusinessEntities;

namespace MetadataCompare.BusinessLogic
{
    public class DatabaseState
    {
        public readonly DictionaryAsync<int, DbUser> Users = new DictionaryAsync<int, DbUser>();
        public readonly DictionaryAsync<int, string> Schemas = new DictionaryAsync<int, string>();
        public readonly DictionaryAsync<int, string> Tables = new DictionaryAsync<int, string>();
        public readonly DictionaryAsync<int, string> Views = new DictionaryAsync<int, string>();
        public readonly DictionaryAsync<string, Dictionary<string, KeyValuePair<int, string>>> Columns = new DictionaryAsync<string, Dictionary<string, KeyValuePair<int, string>>>();
        public readonly DictionaryAsync<string, string> TablesProperties = new DictionaryAsync<string, string>();
        public readonly DictionaryAsync<string, string> PKs = new DictionaryAsync<string, string>();
        public readonly DictionaryAsync<string, string> LinkedServers = new DictionaryAsync<string, string>();
        public readonly DictionaryAsync<string, HashSet<string>> ChildObjects = new DictionaryAsync<string, HashSet<string>>();        
        public readonly DictionaryAsync<string, HashSet<string>> Privileges = new DictionaryAsync<string, HashSet<string>>();
        public readonly DictionaryAsync<string, long> Rows = new DictionaryAsync<string, long>();
        /// <summary>
        /// Unlike the fields around it, this is a plain Dictionary with no Ready handle, so nothing
        /// here lets a reader wait for it to be filled.
        /// </summary>
        public readonly Dictionary<string, System.Tuple<long, string>> ActualRows = new Dictionary<string, System.Tuple<long, string>>();
        public readonly DictionaryAsync<string, string> Code = new DictionaryAsync<string, string>();
        public readonly DictionaryAsync<string, string> DtsPackages = new DictionaryAsync<string, string>();
        public readonly DictionaryAsync<string, string> Logins = new DictionaryAsync<string, string>();
        public readonly DictionaryAsync<string, HashSet<string>> Roles = new DictionaryAsync<string, HashSet<string>>();
        public readonly DictionaryAsync<string, Dictionary<string,string>> Indexes = new DictionaryAsync<string, Dictionary<string, string>>();
        public string Conn;
        public string DbName { get; set; }
        public string ServerName { get; set; }
        public int ServerVersion { get; set; }
        public int Compatibility { get; set; }
        public string DatabaseCollation { get; set; }
        public string ServerCollation { get; set; }
        /// <summary>
        /// Below server version 90 the uid is looked up in Users, otherwise in Schemas, and each
        /// branch blocks on that collection's own Ready handle. An unknown uid yields a
        /// placeholder: uid 7 gives "**UID**7".
        /// </summary>
        internal string ResolveUserId(int uid)
        {
            if (ServerVersion < 90)
            {
                Users.Ready.WaitOne();
                if (Users.ContainsKey(uid))
                    return Users[uid].Name;
                else
                    return "**UID**" + uid.ToString();
            }
            else
            {
                Schemas.Ready.WaitOne();
                if (Schemas.ContainsKey(uid))
                    return Schemas[uid];
                else
                    return "**UID**" + uid.ToString();
            }
        }

        /// <summary>
        /// Tables is searched first, and Views is only waited on when the id is not a table; null
        /// means the id is in neither.
        /// </summary>
        internal string ResolveObjectName(int objectId)
        {
            Tables.Ready.WaitOne();
            if (Tables.TryGetValue(objectId, out string name))
            {
                return name;
            }
            Views.Ready.WaitOne();
            if (Views.TryGetValue(objectId, out name))
            {
                return name;
            }
            return null;
        }
    }
}
