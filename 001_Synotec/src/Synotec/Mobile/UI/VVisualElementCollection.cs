/*
 * Holds the ordered children of a flex container. Each insert is checked by ValidateChild and sets
 * the child's Parent, and each removal detaches the child and clears its Parent. Every mutation
 * sets a local changed flag and bumps the root's MutationId. Recursive helpers walk nested
 * containers to find named items, set native frames and reset change flags.
 */
using Synotec.Common.Utils;

namespace Synotec.Mobile.UI;

public class VVisualElementCollection(IFlexContainer parent, int capacity = -1) : IEnumerable<VVisualElement>, IDisposable
{
    /// <summary>
    /// Fixed once, from the parent's type at construction.
    /// </summary>
    private bool _isScroller = parent is IFlexScrollContainer;
    
    private IFlexContainer _parent = parent;
    private List<VVisualElement> _items = capacity > 0 ? new List<VVisualElement>(capacity) : [];
    private bool _changed;

    public void Add(VVisualElement child)
    {
        ValidateChild(child);
        
        _items.Add(child);
        child.Parent = _parent;
        
        // OrderChildren is only ever switched on, when any child has a nonzero Order; removing
        // that child does not switch it off.
        _parent.Flex.OrderChildren |= child.Flex.Order != 0;
        
        MarkChanged();
    }

    public void AddRange(IEnumerable<VVisualElement> items)
    {
        foreach (var item in items)
        {
            Add(item);
        }
    }
    
    public void InsertAt(int index, VVisualElement child)
    {
        ValidateChild(child);
        
        _items.Insert(index, child);
        child.Parent = _parent;
        
        _parent.Flex.OrderChildren |= child.Flex.Order != 0;
        
        MarkChanged();
    }

    public void Remove(VVisualElement child)
    {
        // The child is detached while it is still parented and listed, and only then unlinked.
        child.Detach();
        child.Parent = null;

        _items.Remove(child);
        MarkChanged();
    }

    public void RemoveAt(int index)
    {
        var item = _items[index];

        Remove(item);
    }

    public void Clear()
    {
        // Removing from the front one at a time sends each child through Remove, so every child is
        // detached and unparented, and MutationId rises once per child.
        while (Count > 0)
        {
            RemoveAt(0);
        }
    }

    public IEnumerator<VVisualElement> GetEnumerator() => (_items ?? Enumerable.Empty<VVisualElement>()).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void ValidateChild(VVisualElement child)
    {
        if (_parent == child) throw new ArgumentException("Cannot add item into self");
        if (child.Parent != null) throw new ArgumentException("Child already has a parent");
        // The count is checked before the add, so only the first child is accepted.
        if (_isScroller && _items.Count == 1) throw new ArgumentException("Scroll containers cannot have more than one child. Wrap your items in a container and use that as your scroller child");
        // The only child must be a container, and not another scroll container.
        if (_isScroller && (child is not IFlexContainer || child is IFlexScrollContainer)) throw new ArgumentException("Scroll containers must have a regular container as it's only child");
    }

    public int Count => _items.Count;
    public int IndexOf(VVisualElement child) => _items.IndexOf(child);
    
    public VVisualElement this[int index] => _items[index];

    public bool HasChanged => _changed;
    
    private void MarkChanged()
    {
        _changed = true; 
        if (_parent?.Root != null)
            _parent.Root.MutationId++;
    }

    public void ResetChanged() => _changed = false;

    public void ResetChangedRecurse()
    {
        _changed = false;
        // Unlike ResetChanged, this also clears the flags of every nested container's collection.
        foreach (var c in _items.Where(c => c is IFlexContainer))
        {
            ((IFlexContainer)c).Children.ResetChangedRecurse();
        }
    }

    public void SetNativeFrameRecurse()
    {
        foreach (var child in _items)
        {
            child.SetNativeFrame();
            (child as IFlexContainer)?.Children?.SetNativeFrameRecurse();
        }
    }
    
    public List<VVisualElement> CollectNamedItems()
    {
        var result = new List<VVisualElement>();
        CollectItemsRecurse(result, item => item.Name.HasValue());
        return result;
    }
    
    private void CollectItemsRecurse(List<VVisualElement> result, Func<VVisualElement, bool> condition)
    {
        foreach (var item in _items)
        {
            if (condition(item))
                result.Add(item);

            if (item is IFlexContainer container)
                container.Children?.CollectItemsRecurse(result, condition);
        }
    }
    
    public T FindRecurse<T>(string name) where T : VVisualElement
    {
        if (!name.HasValue()) return null;
        
        // Direct children are checked before any descent, so a shallower match wins. A top-level
        // name match that is not a T returns null at once, without searching deeper.
        var item = _items.FirstOrDefault(child => child.Name == name);
        if (item != null) return item as T;
        
        foreach (var c in _items.Where(child => child is IFlexContainer))
        {
            item = ((IFlexContainer)c).Children?.FindRecurse<T>(name);
            if (item != null)
            {
                return item as T;
            }
        }

        return null;
    }

    public void DetachAll()
    {
        // Items stay in the list and keep their Parent; only the native side is detached.
        foreach(var item in _items)
            item.Detach();
        
        MarkChanged();
    }

    public void Dispose()
    {
        // Children are neither detached nor unparented here.
        _parent = null;
        _items?.Clear();
    }
}
