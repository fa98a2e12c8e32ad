using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Generic list of uniquely identified values. For convenience, contains extension methods for
/// IEnumerable(T) allowing T.Single(id) queries conversion of lists to UniquelyIdentifiedList.
/// </summary>
/// <typeparam name="T">Type of the underlying uniquely identified values.</typeparam>
public class UniquelyIdentifiedList<T> : IList<T> where T : IUniquelyIdentified
{
  /// <summary>
  /// Below this many keys, lookups scan the list and a dictionary index is not built.
  /// </summary>
  private static readonly int DictionaryCreationThreshold = 10;

  /// <summary>
  /// One static set is shared by all instances of the same T, so access goes through the lock.
  /// </summary>
  private static HashSet<UniqueId> _dupKeyChecker;
  private static object _dupKeyCheckerAccess = new object();

  /// <summary>
  /// The internal list of uniquely identified objects.
  /// </summary>
  private IList<T> _list;

  /// <summary>
  /// Dictionary acting as an index for fast object retrieval.
  /// </summary>
  private Dictionary<UniqueId, int> _dict;

  /// <summary>
  /// Hack to count the number of keys without storing the keys themselves
  /// </summary>
  private int _keyCount;

  /// <summary>
  /// Creates an empty list.
  /// </summary>
  public UniquelyIdentifiedList()
  {
    _list = new List<T>();
  }

  /// <summary>
  /// Creates a list containing the values from the specified collection.
  /// </summary>
  /// <param name="items">Collection serving as source of objects for the new list.</param>
  public UniquelyIdentifiedList(IEnumerable<T> items)
  {
    // An IList source is wrapped, not copied, so later changes made directly to it bypass key
    // checks and the index.
    _list = items as IList<T>;
    if (_list != null)
    {
      // For lists, use them directly and, if big enough, create dictionary index.
      // The threshold makes the method more efficient in light cases, but at the cost of this code,
      // probably not worth it even in light cases...
      if (_list.Count >= DictionaryCreationThreshold)
        CreateDictionary();
      else
      {
        // Even for a small list, we need to check that it contains no duplicate keys.
        lock (_dupKeyCheckerAccess)
        {
          if (_dupKeyChecker == null)
            _dupKeyChecker = new HashSet<UniqueId>();
          else
            _dupKeyChecker.Clear();
          foreach (var item in _list)
            if (!_dupKeyChecker.Add(item.UniqueId))
              throw GetDuplicatedKeyException(item);
        }
      }
    }
    else
    {
      // Other collections are enumerated, and Add is used to build the list
      _list = new List<T>();
      // Add rejects a duplicate id with ArgumentException.
      foreach (var item in items)
        Add(item);
    }
  }

  /// <summary>
  /// Gets an object by id.
  /// </summary>
  /// <param name="id">The id of the object to retrieve.</param>
  /// <returns><see cref="System.Collections.Generic.KeyNotFoundException"/> is thrown if the object is not found.</returns>
  public T this[UniqueId id]
  {
    get
    {
      int i = this.IndexOf(id);
      if (i == -1)
        throw new KeyNotFoundException(id.ToString());
      return this[i];
    }
  }

  /// <summary>
  /// Gets an object by id.
  /// </summary>
  /// <param name="id">The id of the object to retrieve.</param>
  /// <returns>If the object is not found, <c>default(T)</c> is returned.</returns>
  public T Get(UniqueId id)
  {
    return Get(id, default(T));
  }

  /// <summary>
  /// Gets an object by id.
  /// </summary>
  /// <param name="id">The id of the object to retrieve.</param>
  /// <param name="defaultValue">The value to return if the id is not found.</param>
  /// <returns>If the object is not found, <c>defaultValue</c> is returned.</returns>
  public T Get(UniqueId id, T defaultValue)
  {
    int i = this.IndexOf(id);
    if (i == -1)
      return defaultValue;
    return this[i];
  }

  /// <summary>
  /// Removes an object by id.
  /// </summary>
  /// <param name="id">The id of the object to remove.</param>
  /// <returns>True if the object is found and removed. Otherwise, false.</returns>
  public bool Remove(UniqueId id)
  {
    var i = this.IndexOf(id);
    if (i == -1)
      return false;
    this.RemoveAt(i);
    return true;
  }

  /// <summary>
  /// Determines whether an object's id is in the list.
  /// </summary>
  /// <param name="id">The id to locate in the list.</param>
  /// <returns>true if item is found in the list; otherwise, false.</returns>
  public bool Contains(UniqueId id)
  {
    return IndexOf(id) != -1;
  }

  /// <summary>
  /// Determines the index of an object's id in the list.
  /// </summary>
  /// <param name="id">The id to locate in the list.</param>
  /// <returns>The index of id if found in the list; otherwise, -1.</returns>
  public int IndexOf(UniqueId id)
  {
    // The index maps each id to its position, so it must be rebuilt whenever positions shift.
    if (_dict != null)
    {
      int index;
      if (_dict.TryGetValue(id, out index))
        return index;
      return -1;
    }
    for (var i = 0; i < _list.Count; i++)
      if (_list[i].UniqueId == id)
        return i;
    return -1;
  }

  #region IList<T> Members

  public int IndexOf(T item)
  {
    return IndexOf(item.UniqueId);
  }

  /// <summary>
  /// The index is rebuilt after the insert because every later position moves by one.
  /// </summary>
  public void Insert(int index, T item)
  {
    AddKey(item, index);
    _list.Insert(index, item);
    if (_dict != null)
      CreateDictionary();
  }

  /// <summary>
  /// The key is removed before the item, while _list[index] still points at it.
  /// </summary>
  public void RemoveAt(int index)
  {
    RemoveKey(_list[index]);
    _list.RemoveAt(index);
    if (_dict != null)
      CreateDictionary();
  }

  public T this[int index]
  {
    get
    {
      return _list[index];
    }
    // Only the other elements are checked for the new id, so replacing an item with one of the
    // same id does not count as a duplicate.
    set
    {
      var existing = IndexOf(value.UniqueId);
      if (existing != -1 && existing != index)
        throw GetDuplicatedKeyException(value);
      RemoveKey(_list[index]);
      _list[index] = value;
      if (_dict != null)
        _dict[value.UniqueId] = index;
      else
        _keyCount++;
    }
  }

  public void Add(T item)
  {
    AddKey(item, _list.Count);
    _list.Add(item);
  }

  public void Clear()
  {
    _list.Clear();
    if (_dict != null)
      _dict.Clear();
    _keyCount = 0;
  }

  public bool Contains(T item)
  {
    return IndexOf(item) != -1;
  }

  public void CopyTo(T[] array, int arrayIndex)
  {
    _list.CopyTo(array, arrayIndex);
  }

  public bool Remove(T item)
  {
    var i = this.IndexOf(item);
    if (i == -1)
      return false;
    this.RemoveAt(i);
    return true;
  }

  public int Count
  {
    get { return _list.Count; }
  }

  public bool IsReadOnly
  {
    get { return _list.IsReadOnly; }
  }

  #endregion

  #region IEnumerable<T> Members

  public IEnumerator<T> GetEnumerator()
  {
    return _list.GetEnumerator();
  }

  #endregion

  #region IEnumerable Members

  IEnumerator IEnumerable.GetEnumerator()
  {
    return this.GetEnumerator();
  }

  #endregion

  /// <summary>
  /// Rebuilding takes O(n), so Insert and RemoveAt cost O(n) once the index exists.
  /// </summary>
  private void CreateDictionary()
  {
    _dict = new Dictionary<UniqueId, int>(_list.Count);
    for (var i = 0; i < _list.Count; i++)
      _dict.Add(_list[i].UniqueId, i);
  }

  private void AddKey(T item, int index)
  {
    if (_dict != null)
      _dict.Add(item.UniqueId, index);  // Throws duplicate keys
    else
    {
      // Once the count reaches the threshold, the index is built and from then on it stays.
      if (_keyCount == DictionaryCreationThreshold)
      {
        CreateDictionary();
        _dict.Add(item.UniqueId, index);  // Throws duplicate keys
      }
      else
      {
        // Linear duplicate check; it is fine because the count is still below the threshold here.
        if (Contains(item.UniqueId))
          throw GetDuplicatedKeyException(item);
        _keyCount++;
      }
    }
  }

  private Exception GetDuplicatedKeyException(T item)
  {
    return new ArgumentException("Duplicated key: " + item.UniqueId.ToString() + " > " + item.ToString());
  }

  private void RemoveKey(T item)
  {
    // A null item never had a key counted, so no count is changed for it.
    if (item == null)
      return;
    if (_dict != null)
      _dict.Remove(item.UniqueId);
    else
      _keyCount--;
  }
}

public static class UniquelyIdentifiedExtensions
{
  public static T Single<T>(this IEnumerable<T> items, UniqueId id) where T : IUniquelyIdentified
  {
    return items.Single(i => i.UniqueId == id);
  }

  /// <summary>
  /// The default value is returned both when no item matches and when more than one does, since
  /// both cases throw InvalidOperationException.
  /// </summary>
  public static T SingleOrDefault<T>(this IEnumerable<T> items, UniqueId id, T defaultValue = default(T)) where T : IUniquelyIdentified
  {
    try
    {
      return items.Single(id);
    }
    catch (InvalidOperationException)
    {
      return defaultValue;
    }
  }

  public static T First<T>(this IEnumerable<T> items, UniqueId id) where T : IUniquelyIdentified
  {
    return items.First(i => i.UniqueId == id);
  }

  public static T FirstOrDefault<T>(this IEnumerable<T> items, UniqueId id, T defaultValue = default(T)) where T : IUniquelyIdentified
  {
    try
    {
      return items.First(id);
    }
    catch (InvalidOperationException)
    {
      return defaultValue;
    }
  }

  public static UniquelyIdentifiedList<T> ToUniquelyIdentifiedList<T>(this IEnumerable<T> items) where T : IUniquelyIdentified
  {
    return new UniquelyIdentifiedList<T>(items);
  }
}
