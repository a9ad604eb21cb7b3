// Stand-in for the Godot engine: Godot.Collections.Array (of Variant), Array<T> and Dictionary, held in memory.
using System.Collections;

namespace Godot.Collections;

public sealed class Array : IList<Variant>
{
    readonly List<Variant> _items;

    public Array() { _items = new(); }
    public Array(IEnumerable<Variant> collection) { _items = new(collection); }
    public Array(Variant[] array) { _items = new(array); }

    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    /// <summary>Grows with Nil or shrinks to <paramref name="newSize"/> elements.</summary>
    public Error Resize(int newSize)
    {
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }

    public void Add(Variant item) => _items.Add(item);
    public void AddRange<T>(IEnumerable<T> collection) { foreach (var x in collection) _items.Add(Variant.From(x)); }
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public override string ToString() => "[" + string.Join(", ", _items.Select(v => v.AsString())) + "]";
}

public sealed class Array<T> : IList<T>
{
    readonly List<T> _items;

    public Array() { _items = new(); }
    public Array(IEnumerable<T> collection) { _items = new(collection); }
    public Array(T[] array) { _items = new(array); }

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(T item) => _items.Add(item);
    public void AddRange(IEnumerable<T> collection) => _items.AddRange(collection);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Copies the elements into a new untyped Array, so later changes to either one don't show in
    /// the other. In Godot, this conversion gives an Array over the same underlying storage. The
    /// implicit conversion to Variant below also goes through this copy.
    /// </summary>
    public static explicit operator Array(Array<T> from) => new(from._items.Select(x => Variant.From(x)));
    public static implicit operator Variant(Array<T> from) => (Array)from;
}

public sealed class Dictionary : IDictionary<Variant, Variant>
{
    /// <summary>
    /// Godot's Dictionary enumerates keys in insertion order. This one follows .NET Dictionary
    /// order, which can differ once keys have been removed.
    /// </summary>
    readonly Dictionary<Variant, Variant> _items = new();

    public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
    public ICollection<Variant> Keys => _items.Keys;
    public ICollection<Variant> Values => _items.Values;
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(Variant key, Variant value) => _items.Add(key, value);
    public bool ContainsKey(Variant key) => _items.ContainsKey(key);
    public bool Remove(Variant key) => _items.Remove(key);
    public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
    public void Clear() => _items.Clear();
    void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => _items.Add(item.Key, item.Value);
    bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).Contains(item);
    void ICollection<KeyValuePair<Variant, Variant>>.CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).CopyTo(array, arrayIndex);
    bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).Remove(item);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
