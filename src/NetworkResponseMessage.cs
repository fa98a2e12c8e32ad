/*
 * Message types built on UNET's MessageBase: a list capped at 20 messages, a response carrying
 * optional data and an error code, and single string and UniqueId payloads. Each Deserialize reads
 * fields in the order Serialize writes them.
 */
using UnityEngine.Networking;

public class NetworkMessageList<T> : MessageBase where T : MessageBase, new()
{
	private int count = 0;
	private const int MAX_BUFFER = 20;
	private T[] _events = new T[MAX_BUFFER];

    public NetworkMessageList()
    {
    }

    /// <summary>
    /// Reads the backing array directly: slots at or past Count hold null, and an index of 20 or
    /// more throws.
    /// </summary>
    public T this[int i]
    {
		get {
			return _events [i];
		}
	}

	public void Add(T input)
	{
		// Past 20 entries the item is dropped with only a warning.
		if (count < MAX_BUFFER) {
			_events [count++] = input;
		} else {
			UnityEngine.Debug.LogWarning("MAX BUFFER REACHED");
		}
	}

	public void Clear()
	{
		count = 0;
		for (int i = 0; i < MAX_BUFFER; i++) {
			_events [i] = null;
		}
	}

	public int Count {
		get {
			return count;;
		}
	}

	public override void Deserialize (NetworkReader reader)
	{
		// The format is an Int32 count followed by that many messages. Every message is read even
		// beyond 20, which keeps the reader aligned, but only the first 20 are kept.
		int c = reader.ReadInt32();
		Clear ();
		for (int i = 0; i < c; i++) {
			Add(reader.ReadMessage<T>());
		}
	}

	public override void Serialize (NetworkWriter writer)
	{
		writer.Write(count);
		for (int i = 0; i < count; i++) {
			writer.Write (_events[i]);
		}
	}
}

class NetworkResponseMessage<T> : MessageBase where T : MessageBase, new()
{
	T _data;
	short _errorCode;

    public NetworkResponseMessage()
    {
    }

    public NetworkResponseMessage(T data, short errorCode)
    {
        _data = data;
        _errorCode = errorCode;
    }

    public T Data
    {
        get { return _data; }
    }

    public short ErrorCode
    {
        get { return _errorCode; }
    }

    public override void Deserialize(NetworkReader reader)
    {
		if (reader.ReadBoolean()) {
			_data = reader.ReadMessage<T>();
		}

		_errorCode = reader.ReadInt16();
    }

    public override void Serialize(NetworkWriter writer)
    {
		// A leading Boolean marks whether a payload follows; the error code always comes last.
		if (_data != null) {
			writer.Write (true);
			writer.Write (_data);
		} else {
			writer.Write (false);
		}
        writer.Write(_errorCode);
    }
}

class NetworkStringMessage : MessageBase
{
    string _data;

    public NetworkStringMessage()
    {
    }

    public NetworkStringMessage(string data)
    {
        _data = data;
    }

    public string Data
    {
        get { return _data; }
    }

    public override void Deserialize(NetworkReader reader)
    {
        _data = reader.ReadString();
    }

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(_data);
    }
}

class NetworkUniqueIdMessage : MessageBase
{
	UniqueId _data;

    public NetworkUniqueIdMessage()
    {
    }

    public NetworkUniqueIdMessage(UniqueId data)
    {
        _data = data;
    }

    public UniqueId Data
    {
        get { return _data; }
    }

    public override void Deserialize(NetworkReader reader)
    {
        _data = reader.ReadUniqueId ();
    }

    public override void Serialize(NetworkWriter writer)
    {
		writer.Write (_data);
    }
}
