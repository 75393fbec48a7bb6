using System.Collections;

namespace Petabridge.Cmd.Util
{
    /// <summary>
    /// Keeps the newest items up to a fixed capacity, dropping the oldest past it. Enumerates from
    /// oldest to newest.
    /// </summary>
    public sealed class FixedSizeStack<T> : IEnumerable<T>
    {
        private readonly LinkedList<T> _items = new LinkedList<T>();
        private readonly int _capacity;

        public FixedSizeStack(int capacity)
        {
            _capacity = capacity;
        }

        public int Count => _items.Count;

        public void Push(T item)
        {
            _items.AddLast(item);
            while (_items.Count > _capacity)
                _items.RemoveFirst();
        }

        /// <summary>
        /// The newest item.
        /// </summary>
        public T Peek()
        {
            return _items.Last.Value;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
