/// <summary>
/// Doubly linked ring: the node after the tail is the head, and the node before the head is the
/// tail, so walking Next or Previous never ends.
/// </summary>
public class CircularLinkedList<T>
{
#pragma warning disable 693
    public class Node<T>
#pragma warning restore 693
    {
        public T Value;
        public Node<T> Next { get; internal set; }
        public Node<T> Previous { get; internal set; }

        internal Node(T value)
        {
            Value = value;
        }
    }

    public Node<T> Head { get; private set; }
    public Node<T> Tail { get; private set; }

    public void AddLast(T value)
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
            node.Previous = Tail;
            node.Next = Head;
            Tail.Next = node;
            Head.Previous = node;
        }
        Tail = node;
    }
}
