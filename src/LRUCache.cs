namespace Cyravo.CymeVo
{
    using Cyravo.Ngv.Traqueur;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// An in-memory, finite, thread-safe LRU cache. Oldest item are unloaded when size limit is reached.
    /// </summary>
    public class LruCache<TKey, TValue> : ILruCache<TKey, TValue>
    {
        /// <summary>
        /// Wrapper that keeps the access time on the payload when the payload is itself
        /// ILruCachable, otherwise on the wrapper.
        /// </summary>
        private class LruCachable<T> : ILruCachable, ICachable
        {
            private DateTimeOffset m_LastAccessedAt;
            private ILruCachable m_LruCachable;
            private T m_Payload;

            /// <summary> Contenu "métier" de l'item du cache. </summary>
            public T Payload
            {
                get
                {
                    return m_Payload;
                }

                set
                {
                    m_Payload = value;
                    // Reading through Payload after assignment, so replacing the payload also
                    // switches where the timestamp is kept.
                    m_LruCachable = Payload as ILruCachable;
                }
            }

            /// <summary> Moment le plus tardif de dernier accès à l'item. </summary>
            public DateTimeOffset LastRecentlyUsedAt
            {
                get
                {
                    DateTimeOffset lastSeenAt;
                    if (m_LruCachable != null)
                    {   // This is ILruCachable. Returns payload information.
                        lastSeenAt = m_LruCachable.LastRecentlyUsedAt;
                    }
                    else
                    {   // Not ILruCachable. Returns wrapper information.
                        lastSeenAt = m_LastAccessedAt;
                    }
                    return lastSeenAt;
                }

                set
                {
                    if (m_LruCachable != null)
                    {   // This is ILruCachable. Store payload information with this value.
                        m_LruCachable.LastRecentlyUsedAt = value;
                    }
                    else
                    {   // Not ILruCachable. Store wrapper information with this value.
                        m_LastAccessedAt = value;
                    }
                }
            }

            /// <summary>
            /// ICachable implementation - This method is called by the LruCache on this instance
            /// </summary>
            public void Unload()
            {
                if (m_LruCachable != null)
                {   // This is an ILruCachable. Dump payload.
                    m_LruCachable.Unload();
                }
            }
        }

        /// <summary> Objet interne pour garder le Cache petit. </summary>
        private IDictionary<TKey, LruCachable<TValue>> m_Cache;

        /// <summary> Taille max du cache. </summary>
        private int m_MaxCount;

        /// <summary> Il faut se serrer. </summary>
        private object m_Locker = new object();

        /// <summary> Afficheur. </summary>
        private TraceSwitch m_Traqueur;

        /// <summary>
        /// Renvoie l'objet mis dans le cache à la clé key, ou la valeur par défaut,
        /// s'il n'y est pas.
        /// </summary>
        /// <value>The value.</value>
        public TValue this[TKey key]
        {
            get
            {
                var cachedValue = default(TValue);
                lock (m_Locker)
                {
                    // A miss returns default(TValue), which cannot be told apart from a stored
                    // default value.
                    if (m_Cache.ContainsKey(key))
                    {   // Legit cache hit. Update time stamp and return.
                        LruCachable<TValue> lruCachable = m_Cache[key];
                        lruCachable.LastRecentlyUsedAt = DateTimeOffset.Now;
                        cachedValue = lruCachable.Payload;
                    }
                }

                return cachedValue;
            }

            set
            {
                lock (m_Locker)
                {
                    if (m_Cache.ContainsKey(key))
                    {   // Seems we replace an entry for this key, force reload.
                        // Replacing a key unloads the old item first so its state is written out
                        // before it is dropped.
                        m_Cache[key].Unload();
                        m_Cache.Remove(key);
                    }

                    if (!m_Cache.ContainsKey(key))
                    {   // Key not here yet. Let's make sure there is room for it.
                        try
                        {
                            // Evicts before adding so Count never exceeds m_MaxCount; with
                            // maxCount 3 and 3 items, the oldest leaves before the fourth is
                            // inserted.
                            _UnloadLru();

                            var lRU = new LruCachable<TValue>();
                            lRU.Payload = value;
                            lRU.LastRecentlyUsedAt = DateTimeOffset.Now;
                            m_Cache.Add(key, lRU);
                        }
                        catch (Exception x)
                        {
                            // A failed insert is logged and swallowed; the key is then absent and
                            // the previous value is already gone.
                            Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<LruCache/>: {0}", x));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Instantiate a Cache with a maximum count and a default traqueur switch.
        /// </summary>
        /// <param name="maxCount">The max count.</param>
        public LruCache(int maxCount)
            : this(maxCount, null)
        {
            // The chained constructor has stored a null switch; this replaces it with the default
            // one.
            m_Traqueur = TraqueSwitch.GetSwitch("LruCache", TraceLevel.Warning);
        }

        /// <summary>
        /// Instantiate a Cache with a maximum count.
        /// </summary>
        /// <param name="maxCount">The max count.</param>
        /// <param name="traqueur">You can use the Traqueur you want.</param>
        public LruCache(int maxCount, TraceSwitch traqueur)
        {
            m_Traqueur = traqueur;

            // Zero or negative capacity is rejected because eviction could never make room.
            if (maxCount < 1)
            {
                throw new ArgumentOutOfRangeException("maxCount must be positive");
            }

            m_MaxCount = maxCount;
            m_Cache = new Dictionary<TKey, LruCachable<TValue>>(maxCount);
        }

        /// <summary>
        /// Remove all value from the cache with no hesitation.
        /// </summary>
        public void Flush()
        {
            lock (m_Locker)
            {
                // Every item is unloaded before the entries are dropped, so nothing is discarded
                // without Unload.
                Sync();
                m_Cache.Clear();
            }
        }

        /// <summary>
        /// Sync - Unload all item (dump to file for instance). Does not remove item.
        /// </summary>
        public void Sync()
        {
            lock (m_Locker)
            {
                foreach (var item in m_Cache)
                {
                    item.Value.Unload();
                }
            }
        }

        /// <summary>
        /// Unload the Least Recently Used item. Caller must hold the lock. Blocking op.
        /// </summary>
        private void _UnloadLru()
        {
            // A while loop, not an if, so the cache shrinks back to m_MaxCount - 1 even after
            // several items were added.
            while (m_Cache.Count >= m_MaxCount)
            {   // Need to unload one item to make room for this insertion.
                var best = DateTimeOffset.MaxValue;
                TKey bestKey = default(TKey);
                bool bestFound = false;

                foreach (var item in m_Cache)
                {
                    // Strict comparison: on equal timestamps the first item met in enumeration
                    // order is evicted.
                    if (item.Value.LastRecentlyUsedAt < best)
                    {
                        bestFound = true;
                        bestKey = item.Key;
                        best = item.Value.LastRecentlyUsedAt;
                    }
                }

                if (bestFound)
                {   // One entry is to be unloaded. Make sure we call Unload before removing it.
                    LruCachable<TValue> lRULoader = m_Cache[bestKey];
                    // Removed before Unload, so an exception from Unload cannot leave the entry in
                    // place and stall the loop; it is traced, and the insertion goes on.
                    m_Cache.Remove(bestKey);
                    try
                    {
                        lRULoader.Unload();
                    }
                    catch (Exception x)
                    {
                        Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<LruCache/>: {0}", x));
                    }
                }
                else
                {
                    Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<LruCache/>: Cannot Unload LRU item."));
                    // Stops the loop when no entry is older than MaxValue, which avoids spinning
                    // forever.
                    break;
                }
            }
        }
    }
}
