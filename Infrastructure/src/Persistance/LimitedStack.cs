/*
 * Fixed-capacity stack stored in a circular array: once it is full, each push overwrites the
 * oldest item, and Pop and enumeration walk backwards from the newest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Infrastructure.Persistance;


public class LimitedStack<T> : IEnumerable<T>
{
    private T[] items;
    /// <summary>
    /// Slot the next Push writes, one past the newest item; it wraps to 0 after the last slot.
    /// </summary>
    private int top;
    private int count;

    public LimitedStack(int capacity)
    {
        items = new T[capacity];
    }

    public void Push(T item)
    {
        items[top] = item;
        top = (top + 1) % items.Length;
        if (count < items.Length)
        {
            count++;
        }
    }

    public T Pop()
    {
        if (count == 0)
        {
            throw new InvalidOperationException("Stack is empty.");
        }

        // Adding Length before the modulo keeps the value non-negative, so top 0 steps back to
        // Length - 1.
        top = (items.Length + top - 1) % items.Length;
        count--;
        return items[top];
    }

    public void Clear()
    {
        top = 0;
        count = 0;
        items = new T[items.Length];
    }
    
    public int Count => count;
    
    public bool Contains(T item)
    {
        return this.Any(x => EqualityComparer<T>.Default.Equals(x, item));
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < count; i++)
        {
            int arrayIndex = (items.Length + top - 1 - i) % items.Length;
            yield return items[arrayIndex];
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
