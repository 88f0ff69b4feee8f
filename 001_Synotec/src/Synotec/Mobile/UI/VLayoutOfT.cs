/*
 * Typed wrapper over VLayout whose indexer, Add, AddRange and enumeration work with children of
 * type T.
 */
using System;using System.Collections.Generic;using Synotec.Common.Utils;namespace Synotec.Mobile.UI;

public class VLayout<T> : VLayout, IEnumerable<T> where T : VVisualElement
{
    public VLayout() { }
    public VLayout(string name)
    {
        Name = name;
    }
    
    public VLayout(int capacity)
    {
        _children = new VVisualElementCollection(this, capacity);
    }

    /// <summary>
    /// Returns null when the child at that index is not a T.
    /// </summary>
    public new T this[int index] => Children[index] as T;

    public void Add(T child)
    {
        base.Add(child);
    }
    
    public void AddRange(IEnumerable<T> children)
    {
        Children.AddRange(children);
    }

    public new IEnumerator<T> GetEnumerator()
    { 
        return new DescendantEnumerator<T, IFlexItem>(Children.GetEnumerator());
    }
}
