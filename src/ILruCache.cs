/*
 * Declares a keyed cache with a read/write indexer plus separate Flush and Sync operations.
 */
namespace Cyravo.CymeVo
{
    public interface ILruCache<TKey, TValue>
    {
        void Flush();
        void Sync();
        TValue this[TKey key] { get; set; }
    }
}
