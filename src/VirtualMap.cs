using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rql.Execution;

/// <summary>
/// A map whose keys and values are computed rather than stored: each of its
/// accessors (<see cref="VirtualMapSpec{TValue}"/>) takes the owning instance
/// as its first argument and receives it at access time, live. It reads as an
/// ordinary dictionary, and values written to it go through to the owner.
/// <para>
/// What it cannot do is change what is <b>stored</b>. A virtual map holds no
/// entries of its own, so those members a dictionary has because the map has
/// stored rows behind it have no backing store to change: they throw
/// <see cref="NotSupportedException"/> — <see cref="IDictionary{TKey,TValue}.Clear"/>
/// and <see cref="IDictionary{TKey,TValue}.Remove(TKey)"/> among them. Read-only
/// as a whole when the spec has no <c>Set</c>.
/// </para>
/// </summary>
public sealed class VirtualMap<TValue> : IDictionary<string, TValue>, IDictionary, IReadOnlyDictionary<string, TValue>, IVirtualMap
{
    private readonly object _owner;
    private readonly VirtualMapSpec<TValue> _spec;

    internal VirtualMap(object owner, VirtualMapSpec<TValue> spec)
    {
        _owner = owner;
        _spec = spec;
    }

    private IEnumerable<string> KeyList => _spec.Keys(_owner);

    Type? IVirtualMap.EntryType(string key) => _spec.EntryType?.Invoke(_owner, key);

    /// <summary>
    /// The boxed value is cast unchecked; a value of another type throws InvalidCastException, and
    /// null passes through as default.
    /// </summary>
    string? IVirtualMap.ValidateEntry(string key, object? value)
        => _spec.Validate?.Invoke(_owner, key, (TValue)value!);

    /// <summary>True when the spec gave the map no <c>Set</c> at all.</summary>
    public bool IsReadOnly => _spec.Set is null;

    // ----- the dictionary -------------------------------------------------

    /// <summary>
    /// Read through to the owner; a key the map does not hold throws
    /// <see cref="KeyNotFoundException"/>.
    /// </summary>
    public TValue this[string key]
    {
        // Get is only called after ContainsKey, so a spec's Get never sees a key the map does not
        // hold; that costs a Has call or a full key scan per read.
        get => ContainsKey(key) ? _spec.Get(_owner, key) : throw new KeyNotFoundException(key);
        set
        {
            if (_spec.Set is null) throw new NotSupportedException("read-only map");
            _spec.Set(_owner, key, value);
        }
    }

    /// <summary>The keys now: computed, not stored.</summary>
    public ICollection<string> Keys => KeyList.ToList();

    /// <summary>The values now, in key order.</summary>
    public ICollection<TValue> Values => KeyList.Select(k => _spec.Get(_owner, k)).ToList();

    IEnumerable<string> IReadOnlyDictionary<string, TValue>.Keys => KeyList;
    IEnumerable<TValue> IReadOnlyDictionary<string, TValue>.Values => Values;

    /// <summary>
    /// Count re-runs the Keys accessor on every call; it can differ between two calls if the owner
    /// changes.
    /// </summary>
    public int Count => KeyList.Count();

    /// <summary>
    /// Without a Has accessor, membership is an ordinal, case-sensitive linear scan of the computed
    /// keys, so each lookup is O(n) and re-runs Keys.
    /// </summary>
    public bool ContainsKey(string key) => _spec.Has is not null
        ? _spec.Has(_owner, key)
        : KeyList.Contains(key, StringComparer.Ordinal);

    public bool TryGetValue(string key, out TValue value)
    {
        if (ContainsKey(key))
        {
            value = _spec.Get(_owner, key);
            return true;
        }
        value = default!;
        return false;
    }

    public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
    {
        // Keys are snapshotted with ToList before yielding, so a Set that alters the owner's key
        // set during enumeration cannot disturb the walk; each value is still read live at the
        // moment its key is reached.
        foreach (var key in KeyList.ToList()) yield return new KeyValuePair<string, TValue>(key, _spec.Get(_owner, key));
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // ----- writing --------------------------------------------------------

    /// <summary>Write the entry at <paramref name="key"/> through to the owner.</summary>
    public void Add(string key, TValue value) => this[key] = value;   // read-only (no setter) throws via the indexer

    /// <summary>
    /// A virtual map stores no entries, so they cannot be removed: the
    /// dictionary's removal members have nothing to change, and throw
    /// <see cref="NotSupportedException"/>.
    /// </summary>
    public bool Remove(string key) => throw new NotSupportedException("entries of a virtual map cannot be removed");

    /// <summary>
    /// Adding never checks for an existing key: it overwrites through Set, so a duplicate key does
    /// not throw ArgumentException as a stored dictionary would.
    /// </summary>
    public void Add(KeyValuePair<string, TValue> item) => this[item.Key] = item.Value;

    /// <summary>See <see cref="Remove(string)"/>: no stored entries to clear.</summary>
    public void Clear() => throw new NotSupportedException("entries of a virtual map cannot be removed");

    public bool Contains(KeyValuePair<string, TValue> item)
        => TryGetValue(item.Key, out var v) && EqualityComparer<TValue>.Default.Equals(v, item.Value);

    public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
    {
        // No bounds check beforehand: an array too short fails with IndexOutOfRangeException
        // partway, leaving earlier slots already written.
        foreach (var pair in this) array[arrayIndex++] = pair;
    }

    /// <summary>See <see cref="Remove(string)"/>: no stored entries to remove.</summary>
    public bool Remove(KeyValuePair<string, TValue> item) => throw new NotSupportedException("entries of a virtual map cannot be removed");

    // ----- the non-generic IDictionary view -------------------------------

    object? IDictionary.this[object key]
    {
        // Unlike the generic indexer, a missing or non-string key gives null here instead of
        // throwing.
        get => key is string k && TryGetValue(k, out var v) ? (object?)v : null;
        // A non-string key or a value of the wrong type throws InvalidCastException before the
        // setter is reached.
        set => this[(string)key] = (TValue)value!;
    }

    /// <summary>
    /// Fixed size because entries can be neither added as new storage nor removed; only values
    /// change.
    /// </summary>
    bool IDictionary.IsFixedSize => true;
    ICollection IDictionary.Keys => KeyList.ToList();
    /// <summary>
    /// This cast holds because Values returns a List, which implements ICollection.
    /// </summary>
    ICollection IDictionary.Values => (ICollection)Values;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;

    void IDictionary.Add(object key, object? value) => this[(string)key] = (TValue)value!;
    bool IDictionary.Contains(object key) => key is string k && ContainsKey(k);

    IDictionaryEnumerator IDictionary.GetEnumerator() => new Enumerator(GetEnumerator());

    void IDictionary.Remove(object key) => throw new NotSupportedException("entries of a virtual map cannot be removed");

    void ICollection.CopyTo(Array array, int index)
    {
        foreach (var pair in this) array.SetValue(new System.Collections.DictionaryEntry(pair.Key, pair.Value), index++);
    }

    private sealed class Enumerator : IDictionaryEnumerator
    {
        private readonly IEnumerator<KeyValuePair<string, TValue>> _inner;
        public Enumerator(IEnumerator<KeyValuePair<string, TValue>> inner) => _inner = inner;
        public System.Collections.DictionaryEntry Entry => new(_inner.Current.Key, _inner.Current.Value);
        public object Key => _inner.Current.Key;
        public object? Value => _inner.Current.Value;
        public object Current => Entry;
        public bool MoveNext() => _inner.MoveNext();
        /// <summary>
        /// Reset is forwarded to an iterator-generated enumerator, which throws
        /// NotSupportedException.
        /// </summary>
        public void Reset() => _inner.Reset();
    }
}
