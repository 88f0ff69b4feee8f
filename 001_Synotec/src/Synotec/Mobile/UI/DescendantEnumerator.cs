using System.Collections;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Walks the element tree below a list of nodes depth first, in child order, and yields every
    /// node of type T1. A T1 node is yielded and not entered; any other container is entered, so
    /// items wrapped in plain layouts are still found.
    /// </summary>
    public class DescendantEnumerator<T1, T2> : IEnumerator<T1> where T1 : class where T2 : class
    {
        private readonly IEnumerator<T2> _items;
        private readonly Stack<IEnumerator<T2>> _stack = new();

        public DescendantEnumerator(IEnumerator<T2> items)
        {
            _items = items;
            _stack.Push(items);
        }

        public T1 Current { get; private set; }

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            while (_stack.Count > 0)
            {
                var level = _stack.Peek();
                if (!level.MoveNext())
                {
                    // The caller's enumerator is disposed with this one; the nested ones are ours.
                    if (level != _items)
                        level.Dispose();
                    _stack.Pop();
                    continue;
                }

                var node = level.Current;
                if (node is T1 match)
                {
                    Current = match;
                    return true;
                }

                if (node is IFlexContainer container && container.Children?.GetEnumerator() is IEnumerator<T2> children)
                    _stack.Push(children);
            }

            Current = null;
            return false;
        }

        public void Reset() => throw new NotSupportedException();

        public void Dispose()
        {
            while (_stack.Count > 0)
                _stack.Pop().Dispose();
        }
    }
}
