/// <summary>
/// A doubly linked ring: the node after the tail is the head and the node before the head is the tail, so walking
/// Next or Previous never ends.
/// </summary>
public class CircularLinkedList<T>
{
    public class Node<TValue>
    {
        internal Node(TValue value)
        {
            Value = value;
        }

        public TValue Value { get; set; }

        public Node<TValue> Next { get; internal set; }

        public Node<TValue> Previous { get; internal set; }
    }

    public Node<T> Head { get; private set; }

    public Node<T> Tail
    {
        get { return Head != null ? Head.Previous : null; }
    }

    /// <summary>
    /// Adds the value between the tail and the head; it becomes the new tail.
    /// </summary>
    public Node<T> AddLast(T value)
    {
        var node = new Node<T>(value);
        if (Head == null)
        {
            node.Next = node;
            node.Previous = node;
            Head = node;
        }
        else
        {
            Node<T> tail = Head.Previous;
            node.Previous = tail;
            node.Next = Head;
            tail.Next = node;
            Head.Previous = node;
        }
        return node;
    }
}
