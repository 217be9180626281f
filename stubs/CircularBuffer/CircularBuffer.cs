// Stand-in for the CircularBuffer library (CircularBuffer<T>): a fixed-capacity ring buffer, for real.
using System;

namespace CircularBuffer {
  /// <summary>
  /// A ring of fixed capacity. Index 0 is the front: after PushFront it is the newest item. When
  /// full, PushFront drops the back (the oldest) and PushBack drops the front.
  /// </summary>
  public class CircularBuffer<T> {
    readonly T[] buffer;
    int start; // slot of index 0
    int size;

    public CircularBuffer(int capacity) {
      if (capacity < 1) {
        throw new ArgumentException("Circular buffer cannot have negative or zero capacity.", nameof(capacity));
      }
      buffer = new T[capacity];
    }

    public int Capacity {
      get { return buffer.Length; }
    }

    public int Size {
      get { return size; }
    }

    public T this[int index] {
      get { return buffer[Slot(index)]; }
      set { buffer[Slot(index)] = value; }
    }

    public void PushFront(T item) {
      start = (start - 1 + buffer.Length) % buffer.Length;
      buffer[start] = item; // when full this slot held the back
      if (size < buffer.Length) {
        size++;
      }
    }

    public void PushBack(T item) {
      if (size == buffer.Length) {
        buffer[start] = item; // the front is dropped; its slot becomes the back
        start = (start + 1) % buffer.Length;
      } else {
        buffer[(start + size) % buffer.Length] = item;
        size++;
      }
    }

    /// <summary>The items from index 0 (front) to the back.</summary>
    public T[] ToArray() {
      var items = new T[size];
      for (int i = 0; i < size; i++) {
        items[i] = buffer[(start + i) % buffer.Length];
      }
      return items;
    }

    public void Clear() {
      Array.Clear(buffer, 0, buffer.Length);
      start = 0;
      size = 0;
    }

    int Slot(int index) {
      if (index < 0 || index >= size) {
        throw new IndexOutOfRangeException("Cannot access index " + index + ". Buffer size is " + size + ".");
      }
      return (start + index) % buffer.Length;
    }
  }
}
