using System.Collections;

namespace DictionaryCatalog;

/// <summary>A read-only list of exactly one item.</summary>
public sealed class SingleItemList<T> : IReadOnlyList<T>
{
    private readonly T _item;

    public SingleItemList(T item) => _item = item;

    public int Count => 1;

    public T this[int index] => index == 0 ? _item : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
        yield return _item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A read-only view over an array.</summary>
public sealed class ArrayReadOnlyList<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public ArrayReadOnlyList(T[] items) => _items = items ?? throw new ArgumentNullException(nameof(items));

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
