namespace VALMEBEX.Server
{
    /// <summary>
    /// A first-in, first-out list that many threads add to and one thread walks, removing any node.
    /// </summary>
    public class FunnelQueue<T>
    {
        private readonly object Lock = new object();
        private FunnelQueueNode<T> _First;
        private FunnelQueueNode<T> _Last;
        private int _Length;

        public FunnelQueueNode<T> First
        {
            get { lock (Lock) return _First; }
        }

        public int Length
        {
            get { lock (Lock) return _Length; }
        }

        /// <summary>
        /// Adds an item at the end.
        /// </summary>
        public void Add(T item)
        {
            var node = new FunnelQueueNode<T>(item);
            lock (Lock)
            {
                if (_Last == null)
                    _First = node;
                else
                    _Last.Next = node;
                _Last = node;
                _Length++;
            }
        }

        /// <summary>
        /// Removes a node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="previous">The node before it, or null when it is the first.</param>
        public void Remove(FunnelQueueNode<T> node, FunnelQueueNode<T> previous)
        {
            lock (Lock)
            {
                if (previous == null)
                    _First = node.Next;
                else
                    previous.Next = node.Next;
                if (_Last == node)
                    _Last = previous;
                _Length--;
            }
        }
    }

    /// <summary>
    /// A node of a <see cref="FunnelQueue{T}"/>.
    /// </summary>
    public class FunnelQueueNode<T>
    {
        internal FunnelQueueNode(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
        public FunnelQueueNode<T> Next { get; internal set; }
    }
}
