/*
 * A set that is safe to share between threads: a private HashSet guarded by one lock, which every
 * member takes for its single underlying call. Enumeration hands out a copied list, so callers
 * iterate without holding the lock. A check followed by an add across two calls is not atomic.
 */
using System.Collections;

namespace ZalvaNia;

/// <summary>
/// Apart from GetEnumerator and the constructor, every member is an explicit interface
/// implementation, reachable only through an ISet&lt;T&gt; or ICollection&lt;T&gt; reference.
/// </summary>
public class ConcurrentHashSet<T>(IEqualityComparer<T> comparer) : ISet<T>
{
    private readonly Lock _lock = new();
    /// <summary>
    /// Equality and hashing come from the constructor's comparer, not from T's own Equals.
    /// </summary>
    private readonly HashSet<T> _set = new(comparer);

    public IEnumerator<T> GetEnumerator()
    {
        lock (_lock)
        {
            // Copies the contents under the lock, so iteration sees a snapshot that later changes
            // do not affect; each call costs a full copy.
            return _set.ToList().GetEnumerator();
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Discards HashSet.Add's result, so a duplicate is silently ignored; ISet&lt;T&gt;.Add below
    /// returns false instead.
    /// </summary>
    void ICollection<T>.Add(T item)
    {
        lock (_lock)
        {
            _set.Add(item);
        }
    }

    void ICollection<T>.Clear()
    {
        lock (_lock)
        {
            _set.Clear();
        }
    }

    bool ICollection<T>.Contains(T item)
    {
        lock (_lock)
        {
            return _set.Contains(item);
        }
    }

    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
    {
        lock (_lock)
        {
            _set.CopyTo(array, arrayIndex);
        }
    }

    bool ICollection<T>.Remove(T item)
    {
        lock (_lock)
        {
            return _set.Remove(item);
        }
    }

    int ICollection<T>.Count
    {
        get
        {
            lock (_lock)
            {
                return _set.Count;
            }
        }
    }

    bool ICollection<T>.IsReadOnly
    {
        get
        {
            lock (_lock)
            {
                return ((ICollection<T>)_set).IsReadOnly;
            }
        }
    }

    /// <summary>
    /// Each set operation enumerates other in full while holding the lock, so a slow sequence
    /// stalls every other caller.
    /// </summary>
    void ISet<T>.ExceptWith(IEnumerable<T> other)
    {
        lock (_lock)
        {
            _set.ExceptWith(other);
        }
    }

    void ISet<T>.IntersectWith(IEnumerable<T> other)
    {
        lock (_lock)
        {
            _set.IntersectWith(other);
        }
    }

    bool ISet<T>.IsProperSubsetOf(IEnumerable<T> other)
    {
        lock (_lock)
        {
            return _set.IsProperSubsetOf(other);
        }
    }

    bool ISet<T>.IsProperSupersetOf(IEnumerable<T> other)
    {
        lock (_lock)
        {
            return _set.IsProperSupersetOf(other);
        }
    }

    bool ISet<T>.IsSubsetOf(IEnumerable<T> other)
    {
        lock (_lock)
        {
            return _set.IsSubsetOf(other);
        }
    }

    bool ISet<T>.IsSupersetOf(IEnumerable<T> other)
    {
        lock (_lock)
        {
            return _set.IsSupersetOf(other);
        }
    }

    bool ISet<T>.Overlaps(IEnumerable<T> other)
    {
        lock (_lock)
        {
            return _set.Overlaps(other);
        }
    }

    bool ISet<T>.SetEquals(IEnumerable<T> other)
    {
        lock (_lock)
        {
            return _set.SetEquals(other);
        }
    }

    void ISet<T>.SymmetricExceptWith(IEnumerable<T> other)
    {
        lock (_lock)
        {
            _set.SymmetricExceptWith(other);
        }
    }

    bool ISet<T>.Add(T item)
    {
        lock (_lock)
        {
            return _set.Add(item);
        }
    }

    void ISet<T>.UnionWith(IEnumerable<T> other)
    {
        lock (_lock)
        {
            _set.UnionWith(other);
        }
    }
}
