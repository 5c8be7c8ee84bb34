/*
 * A growable list written as a struct whose backing array and count are public fields. Copies of
 * the struct share the array until one of them resizes it, and from then on they diverge; each
 * copy always has its own Count. Add and Insert double the capacity, starting at 16. Removals
 * shift the tail down and clear the slot left behind so that references are released.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cobalt
{
  public struct SList<T> : IEnumerable<T>
  {
    public T[] Items;
    public int Count;

    /// <summary>
    /// default(SList&lt;T&gt;) has no array; Add, Insert and Capacity all handle that case.
    /// </summary>
    public SList(int capacity)
    {
      Items = new T[capacity];
      Count = 0;
    }

    public T this[int index]
    {
      get
      {
        if (index < 0 || index >= Count)
        {
          throw new ArgumentOutOfRangeException("index");
        }
        return Items[index];
      }
      set
      {
        if (index < 0 || index >= Count)
        {
          throw new ArgumentOutOfRangeException("index");
        }
        Items[index] = value;
      }
    }

    public int IndexOf(T item)
    {
      if (Count == 0)
      {
        return -1;
      }

      // The search is limited to the first Count slots and uses the default equality comparer.
      return Array.IndexOf(Items, item, 0, Count);
    }

    public bool Contains(T item)
    {
      return (this.IndexOf(item) != -1);
    }

    public void Add(T item)
    {
      if (Items == null || Count == Items.Length)
      {
        // Doubles the capacity, or starts at 16 when there is no array or an empty one.
        Array.Resize<T>(ref Items, (Items != null && Items.Length != 0 ? Items.Length * 2 : 16));
      }
      Items[Count++] = item;
    }

    public void Insert(int index, T item)
    {
      if (index < 0 || index > Count)
      {
        throw new ArgumentOutOfRangeException("index");
      }
      if (Items == null || Count == Items.Length)
      {
        Array.Resize<T>(ref Items, (Items != null && Items.Length != 0 ? Items.Length * 2 : 16));
      }
      if (index != Count)
      {
        // Shifts the tail up one slot; with Count 3, inserting at 1 moves slots 1..2 to 2..3.
        Array.Copy(Items, index, Items, index + 1, Count - index);
      }
      Items[index] = item;
      Count++;
    }

    public void Clear()
    {
      if (Count > 0)
      {
        Array.Clear(Items, 0, Count);
        Count = 0;
      }
    }

    public void RemoveAt(int index)
    {
      if (index < 0 || index >= Count)
      {
        throw new ArgumentOutOfRangeException("index");
      }
      // With Count 4, removing index 1 copies slots 2..3 to 1..2, clears slot 3 and leaves Count
      // at 3.
      Array.Copy(Items, index + 1, Items, index, Count - index - 1);
      Items[--Count] = default(T);
    }

    public bool Remove(T item)
    {
      int index = this.IndexOf(item);
      if (index == -1)
      {
        return false;
      }
      this.RemoveAt(index);
      return true;
    }

    public int Capacity
    {
      get
      {
        if (Items == null)
        {
          return 0;
        }
        return Items.Length;
      }
      set
      {
        if (value < 0)
        {
          throw new ArgumentOutOfRangeException("Capacity");
        }

        if (this.Capacity == value)
        {
          return;
        }

        // A capacity of 0 drops the array to null. Shrinking below Count also truncates Count,
        // because Array.Resize discards the slots past the new length.
        if (value != 0)
        {
          Array.Resize<T>(ref Items, value);
        }
        else
        {
          Items = null;
        }
        if (Count > value)
        {
          Count = value;
        }
      }
    }

    public void CheckCapacity(int minCapacity)
    {
      if (minCapacity < 0)
      {
        throw new ArgumentOutOfRangeException("minCapacity");
      }

      if (Capacity < minCapacity)
      {
        Capacity = minCapacity;
      }
    }

    /// <summary>
    /// Grows capacity to exactly newCount without doubling. When the list shrinks, the dropped
    /// slots are cleared; when it grows, the new slots show whatever the array already holds. A
    /// negative newCount throws through CheckCapacity.
    /// </summary>
    public void AdjustCount(int newCount)
    {
      CheckCapacity(newCount);
      if (newCount < Count)
      {
        Array.Clear(Items, newCount, Count - newCount);
      }
      Count = newCount;
    }

    public void Reverse()
    {
      for (int left = 0, right = Count - 1; left < right; left++, right--)
      {
        T value = Items[left];
        Items[left] = Items[right];
        Items[right] = value;
      }
    }

    public void Reverse(int index, int count)
    {
      if (index < 0 || count < 0 || Count - index < count)
      {
        throw new ArgumentOutOfRangeException();
      }
      for (int left = index, right = index + count - 1; left < right; left++, right--)
      {
        T value = Items[left];
        Items[left] = Items[right];
        Items[right] = value;
      }
    }

    public void Sort()
    {
      if (Count == 0)
      {
        return;
      }

      Array.Sort(Items, 0, Count);
    }

    public void Sort(IComparer<T> comparer)
    {
      if (Count == 0)
      {
        return;
      }

      Array.Sort<T>(Items, 0, Count, comparer);
    }

    public struct Enumerator : IEnumerator<T>, IDisposable, IEnumerator
    {
      /// <summary>
      /// Holds a copy of the list, so Count is fixed when the enumeration starts, while Items still
      /// refers to the shared array.
      /// </summary>
      SList<T>    list;
      int         idx;

      public bool MoveNext()             { return ++idx < list.Count; }
      public void Reset()                { idx = -1; }
      public T Current                   { get { return list.Items[idx]; } }
      object IEnumerator.Current         { get { return this.Current; } }
      void IDisposable.Dispose()         { }

      internal Enumerator(SList<T> list) { this.list = list; idx = -1; }
    }

    /// <summary>
    /// The public overload returns the struct enumerator, so foreach over an SList does not box it.
    /// </summary>
    public Enumerator GetEnumerator()                 { return new Enumerator(this); }
    IEnumerator<T> IEnumerable<T>.GetEnumerator()     { return new Enumerator(this); }
    IEnumerator    IEnumerable.GetEnumerator()        { return new Enumerator(this); }
  }
}
