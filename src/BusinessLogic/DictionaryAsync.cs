/*
 * Wraps a Dictionary so that reads made too early from a Compare method fail. Every accessor,
 * including both enumerators, calls Check first. Whoever fills it must call Ready.Set() when done,
 * and the inner Dictionary has no locking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace MetadataCompare.BusinessLogic
{
    public class DictionaryAsync<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        public ManualResetEvent Ready = new ManualResetEvent(false);

        private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();
        internal bool ContainsKey(TKey key)                                             {Check(); return dictionary.ContainsKey(key);}
        internal TValue this[TKey key]                                                  { get {Check(); return dictionary[key];} set {Check(); dictionary[key] = value;} }
        internal Dictionary<TKey, TValue>.ValueCollection Values                        { get {Check(); return dictionary.Values; } }

        private void Check()
        {
            // Throws only when all three hold: ProtectAccess is on, Ready is not yet set
            // (WaitOne(0) tests without blocking), and the frame two levels up is named Compare.
            // Frame 0 is Check and frame 1 the accessor, so frame 2 is the code that used the
            // dictionary.
            if (MetadataComparer.ProtectAccess && !Ready.WaitOne(0) &&  new StackTrace().GetFrames()[2].GetMethod().Name == "Compare") throw new InvalidOperationException();
        }

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members

        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()           {Check(); return dictionary.GetEnumerator();}

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()                             {Check(); return dictionary.GetEnumerator();}

        #endregion
        internal bool TryGetValue(TKey key, out TValue value)                                                      {Check(); return dictionary.TryGetValue(key, out value);}
    }
}
