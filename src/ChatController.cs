/*
 * Keeps one MQTT chat connection alive and routes its traffic to per-topic callbacks on Unity's
 * main thread. Start launches a retry loop that builds a client from App's chat host info and
 * waits for the Connected or ConnectionLost event to settle the state; a later change from
 * Connected to Disconnected, seen in Update, restarts that loop. Client event handlers hand work
 * to Update through lock-guarded lists (_messages, _lock, MainThreadActions), and Update drains
 * them each frame, so message handlers, history downloads and state events run from Update.
 * Subscriptions asked for while offline are queued and replayed on connect, and each broker
 * acknowledgement starts a history fetch for its topic.
 */
using Framework;
using MqttLib;
using SimpleJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using UnityEngine;

public class ChatController : MonoBehaviour
{
	/// <summary>
	/// Text shares the value of ChatMessageObject.ChatMessageType.Normal, so an int cast of either
	/// gives 1.
	/// </summary>
	public enum ChatMessageType
	{
		Text = (int)ChatMessageObject.ChatMessageType.Normal
	}

	/// <summary>
	/// One record of the history response: the topic and the raw JSON payload, which
	/// GetChatHistoryInternal parses separately into a ChatMessageObject.
	/// </summary>
	public class ChatHistoryMessage
	{
		public string topic;
		public string payload;
	}

	public class ChatMessageObject
	{
		/// <summary>
		/// These numbers travel in the JSON "type" field; Normal marks a user text message, and
		/// client_PublishArrived treats every other value as a clan or membership event.
		/// </summary>
		public enum ChatMessageType
		{
			Normal = 1,
			ClanUpdated = 4,
			ClanOwnerLeft = 5,
			ClanOwnershipTransferred = 6,
			MembershipCreated = 7,
			MembershipApproved = 8,
			MembershipDenied = 9,
			MemberPromoted = 10,
			MemberDemoted = 11,
			MemberLeft = 12,
			ClanWarOptIn = 13,
			ClanWarOptOut = 14
		}

		public UniqueId id;
		public DateTime timestamp;
		public string gameId;
		private ChatMessageType _type;
		/// <summary>
		/// Exposes the enum as an int; any int is cast without a check, so an unknown type number
		/// is kept as an unnamed enum value.
		/// </summary>
		public int type
		{
			get { return (int)_type; }
			set { _type = (ChatMessageType)value; }
		}

		public ChatMessageType MsgType
		{
			get { return _type; }
		}

		public ClanInfo clan;
		public UserInfo player;
		public UserInfo newOwner;
		public UserInfo requestor;

		public string message;
		public IList<UniqueId> mentions;

		public class ClanInfo
		{
			public UniqueId publicID;
			public string name;
			public bool allowApplication;
			public bool autoJoin;
			public int membershipCount;
			public class Metadata
			{
				public class Icon
				{
					public UniqueId pattern;
					public UniqueId background;
				}

				public Metadata.Icon icon;
				public UniqueId minimumRank;
			}

			public Metadata metadata;
		}

		/// <summary>
		/// Implements Mentionable through the PublicId and Name wrappers over the public fields.
		/// </summary>
		public class UserInfo : Mentionable
		{
			public UniqueId publicID;
			public int ownershipCount;
			public int membershipCount;
			public string name;
			public class Metadata
			{
				public UniqueId countryFlagId;
				public UniqueId rankId;
				public int totalScore;
			}

			public Metadata metadata;

			public UniqueId PublicId {  get { return publicID; } }
			public string Name { get { return name; } }
		}
	}

	public class ChatMessage
	{
		public ChatMessage(string topic, ChatMessageObject message)
		{
			_topic = topic;
			_message = message;
		}

		private string _topic;
		public string Topic
		{
			get { return _topic; }
		}

		private ChatMessageObject _message;
		public ChatMessageObject Message
		{
			get { return _message; }
		}
	}

	/// <summary>
	/// Serves both as the monitor for connection-state changes and as the holder of the flag that
	/// tells Update a change is waiting.
	/// </summary>
	public class ThreadLock
	{
		public bool ChangedConnectionState = false;
	}
	private ThreadLock _lock = new ThreadLock();

	/// <summary>
	/// Per-topic handler paired with a flag saying whether Update should also pass the message to
	/// OnPossibleNotification; filled through SetOnMessageReceived.
	/// </summary>
	private Dictionary<string, KeyValuePair<Action<ChatMessage>, bool>> OnMessageReceivedActions;
	private Dictionary<string, Action<List<ChatMessage>>> OnHistoryReceivedActions;
	private Dictionary<string, Action> OnSubscribedToTopic;
	private Dictionary<string, Action> OnChatUnsubscribedActions;
	/// <summary>
	/// Maps the message id returned by Subscribe to its topic, so client_Subscribed can tell which
	/// topic an acknowledgement belongs to.
	/// </summary>
	private Dictionary<int, string> TopicMessageIds;
	/// <summary>
	/// True once a subscription is acknowledged, false after an unsubscribe or a lost connection;
	/// UnsubscribeFromTopic only acts on topics marked true.
	/// </summary>
	private Dictionary<string, bool> IsSubscribedToTopic;

	/// <summary>
	/// Subscriptions asked for while no client is connected, replayed in order by client_Connected.
	/// </summary>
	private List<KeyValuePair<string, Action>> SubscribeTopicsWhenConnected;
	/// <summary>
	/// Work queued from any thread and run, then cleared, by the next Update.
	/// </summary>
	private List<Action> MainThreadActions;

	/// <summary>
	/// Receives the messages of topics registered with triggerNotification set, right after their
	/// handler.
	/// </summary>
	public Action<ChatMessageObject> OnPossibleNotification;
	public Action<MqttConnectionState> MqttConnectionStateChanged;
	private MqttConnectionState _connectionState;

	/// <summary>
	/// Replaces any handler already set for the topic; messages on topics with no entry are dropped
	/// in Update.
	/// </summary>
	public void SetOnMessageReceived(string topic, Action<ChatMessage> action, bool triggerNotification = false)
	{
		OnMessageReceivedActions[topic] = new KeyValuePair<Action<ChatMessage>, bool>(action, triggerNotification);
	}

	public void SetOnHistoryReceived(string topic, Action<List<ChatMessage>> action)
	{
		OnHistoryReceivedActions[topic] = action;
	}

	public void SetOnChatUnsubscribed(string topic, Action action)
	{
		OnChatUnsubscribedActions[topic] = action;
	}

	/// <summary>
	/// Only removes callbacks; it does not unsubscribe from the broker, which UnsubscribeFromTopic
	/// does.
	/// </summary>
	public void CleanListenersForTopic(string topic)
	{
		OnMessageReceivedActions.Remove(topic);
		OnHistoryReceivedActions.Remove(topic);
		OnChatUnsubscribedActions.Remove(topic);
	}

	public MqttConnectionState ConnectionState
	{
		get
		{
			return _connectionState;
		}
		// Setting the current value does nothing, so the retry loop's repeated Connecting
		// assignments raise no extra events. Otherwise the old value goes to PrevConnectionState
		// and the flag is raised for Update; if several changes happen between frames, Update sees
		// only the last one and its predecessor.
		set
		{
			if (_connectionState == value)
			{
				return;
			}

			PrevConnectionState = _connectionState;
			_connectionState = value;
			lock (_lock)
			{
				_lock.ChangedConnectionState = true;
			}
		}
	}

	private MqttConnectionState PrevConnectionState { get; set; }
	private bool IsConnectedInternal {get; set;}
	public bool IsConnected { get { return IsConnectedInternal;} }

	void Awake()
	{
		_messages = new List<ChatMessage>();
		OnMessageReceivedActions = new Dictionary<string, KeyValuePair<Action<ChatMessage>, bool>>();
		OnHistoryReceivedActions = new Dictionary<string, Action<List<ChatMessage>>>();
		OnChatUnsubscribedActions = new Dictionary<string, Action>();
			
		TopicMessageIds = new Dictionary<int, string>();
		IsSubscribedToTopic = new Dictionary<string, bool>();
		SubscribeTopicsWhenConnected = new List<KeyValuePair<string, Action>>();
		OnSubscribedToTopic = new Dictionary<string, Action>();
		MainThreadActions = new List<Action>();
	}

	List<ChatMessage> _messages;

	/// <summary>
	/// Runs three queues in turn: incoming messages, a pending connection-state change, then
	/// main-thread actions.
	/// </summary>
	void Update()
	{
		lock (_messages)
		{
			// Handlers run while _messages is locked, so client_PublishArrived waits until they
			// finish.
			foreach (ChatMessage m in _messages)
			{
				KeyValuePair<Action<ChatMessage>, bool> cb;
				if (OnMessageReceivedActions.TryGetValue(m.Topic, out cb))
				{
					if (cb.Key != null)
					{
						cb.Key(m);
					}

					if (cb.Value && OnPossibleNotification != null)
					{
						OnPossibleNotification(m.Message);
					}
				}
			}
			// Messages whose topic has no handler are discarded here as well, not kept for a later
			// listener.
			_messages.Clear();
		}
		
		lock (_lock)
		{
			if (_lock.ChangedConnectionState)
			{
				_lock.ChangedConnectionState = false;

				// Only a drop from an established connection restarts the connect loop; a failure
				// while still Connecting is retried by MqttBrokerConnect itself, so Connecting to
				// Disconnected starts no second loop.
				if (PrevConnectionState == MqttConnectionState.Connected && ConnectionState == MqttConnectionState.Disconnected)
				{
					Debug.Log("Reconnect");
					StartCoroutine(Connect());
				}

				if (MqttConnectionStateChanged != null)
				{
					MqttConnectionStateChanged(_connectionState);
				}
			}
		}

		lock (MainThreadActions)
		{
			foreach(Action action in MainThreadActions)
			{
				action();
			}
			MainThreadActions.Clear();
		}
	}

	void OnDestroy()
	{
		Disconnect();
	}

	IMqtt _client;

	/// <summary>
	/// Reports the initial state to any listener attached before Start, then begins connecting.
	/// </summary>
	void Start()
	{
		if (MqttConnectionStateChanged != null)
		{
			MqttConnectionStateChanged(_connectionState);
		}

		StartCoroutine(Connect());
	}

	IEnumerator Connect()
	{
		// Runs the connect loop as a task and disposes the task once the loop ends.
		using (CoroutineTask task = this.StartTask(MqttBrokerConnect()))
		{
			yield return task;
		}
	}

	/// <summary>
	/// Retries until ConnectTask reports something other than Fail, waiting 5 seconds after each
	/// failed attempt or thrown exception; the exception type only changes the warning text, and
	/// there is no attempt limit.
	/// </summary>
	IEnumerator MqttBrokerConnect()
	{
		NetWorkState result = NetWorkState.Fail;

		ConnectionState = MqttConnectionState.Connecting;
		while (result == NetWorkState.Fail)
		{
			ConnectionState = MqttConnectionState.Connecting;
			Debug.Log("Start chat connect task");

			CoroutineTask<NetWorkState> connect = this.StartTask<NetWorkState>(ConnectTask());
			yield return connect;
			if (!connect.IsFaulted)
			{
				result = connect.Result;
				if (result == NetWorkState.Fail)
				{
					yield return new WaitForSeconds (5.0f);
				}
			} 
			else
			{
				if (connect.Exception is SocketException ||
					connect.Exception is MqttNotConnectedException ||
					connect.Exception is MqttBrokerUnavailableException ||
					connect.Exception is AuthenticationException)
				{
					Debug.LogWarning ("chat connection fail know exception");
				}
				else
				{
					Debug.LogWarning ("chat connection fail unknow exception");
				}
                
				yield return new WaitForSeconds (5.0f);
			}
		}
	}

	/// <summary>
	/// Tears down any previous client, creates a new one and waits for its events to move
	/// ConnectionState out of Connecting. MqttBrokerConnect reads the NetWorkState values yielded
	/// here back through the task's Result.
	/// </summary>
	IEnumerator ConnectTask()
	{
		if (_client != null)
		{
			Disconnect();
			_client = null;
		}

		IsConnectedInternal = false;

		MetagameHandlerClient.ChatHostInfo hostInfo = App.ChatHostInfo();

		if (!App.IsMetagameConnected || !hostInfo.IsValid)
		{
			yield return NetWorkState.Fail;
		}

		// ChatServer is expected as "host:port", e.g. "h:1883" gives host "h" and port 1883; a
		// value with no colon or a non-numeric port throws here.
		string[] hostPort = hostInfo.ChatServer.Split(':');
		string host = hostPort[0];
		int port = Int32.Parse(hostPort[1]);
		string clientId = App.UserProfile.PublicId.ToString();

		// The broker login uses the same string for username and password, built from the profile
		// id, while the client id is the public id.
		string username = "battletanks:" + App.UserProfile.Id.ToString();
		string password = username;

		_client = MqttClientFactory.CreateClient(String.Empty, clientId, username, password, null);
			
		_client.Connected += client_Connected;
		_client.ConnectionLost += client_ConnectionLost;
		_client.PublishArrived += client_PublishArrived;
		_client.Subscribed += client_Subscribed;

		Framework.ActionTask<NetWorkState> initTask = new ActionTask<NetWorkState>();
		if (hostInfo.UseSsl)
		{
			_client.InitClient(host, port, true, CertificateValidator.ValidateServerCertificate, initTask.Complete);
		}
		else
		{
			_client.InitClient(host, port, false, null, initTask.Complete);
		}

		yield return initTask;
		if (initTask.Result == NetWorkState.Connecting)
		{
			Debug.Log("Connecting to the mqtt broker... " + host + ": " + port);

			// client_Connected sets Connected and client_ConnectionLost sets Disconnected; until
			// one of them fires, this polls once per frame.
			while (ConnectionState == MqttConnectionState.Connecting)
			{
				yield return null;
			}

			if (ConnectionState == MqttConnectionState.Connected)
			{
				Debug.Log("Connected to the mqtt broker!");
				IsConnectedInternal = true;
				yield return NetWorkState.Success;
			}
		}

		// Runs when InitClient did not report Connecting or the attempt ended in Disconnected.
		_client.Disconnect();
		Debug.LogWarning("Couldn't connect to mqtt broker " + initTask.Result.ToString());

		yield return NetWorkState.Fail;
	}

	/// <summary>
	/// Completed is called only when the download succeeds, with every payload that parsed to a
	/// non-null object; a bad payload is logged and skipped without failing the rest. On a download
	/// fault only a log line is written, so the history handler and onFinish never run.
	/// </summary>
	System.Collections.IEnumerator GetChatHistoryInternal(string url, Action<List<ChatMessage>> Completed)
	{
		using (WWWTask www = new WWWTask(url))
		{
			yield return www;
			if (!www.IsFaulted)
			{
				List<ChatMessage> messageList = new List<ChatMessage>();
				List<ChatHistoryMessage> historyMessages = SimpleJson.SimpleJson.DeserializeObject<List<ChatHistoryMessage>>(www.Text);
				foreach (ChatHistoryMessage historyMessage in historyMessages)
				{
					try
					{
						ChatMessageObject parsedMessage = SimpleJson.SimpleJson.DeserializeObject<ChatMessageObject>(historyMessage.payload);
						if (parsedMessage != null)
						{
							messageList.Add(new ChatMessage(historyMessage.topic, parsedMessage));
						}
					}
					catch (System.Exception e)
					{
						Debug.LogWarning(e.ToString());
					}
				}

				Completed(messageList);
			}
			else
			{
				Debug.Log("Error getting chat history " + www.Exception);
			}
		}
	}

	/// <summary>
	/// Builds a history URL limited to 40 messages, e.g. topic "t" and profile id 7 give
	/// HistoryServer + "/history/t?userid=battletanks:7&amp;limit=40". The coroutine is started
	/// from Update through MainThreadActions, the topic's history handler gets the list, and
	/// onFinish is queued for a later Update.
	/// </summary>
	private void GetChatHistory(string topic, System.Action onFinish = null)
	{
		string username = "battletanks:" + App.UserProfile.Id.ToString();
		string url = App.ChatHostInfo().HistoryServer + "/history/" + topic + "?userid=" + username + "&limit=40";
			
		System.Action launchToMainThread = () =>
		{
			StartCoroutine(GetChatHistoryInternal(url, historyList =>
			{
				Action<List<ChatMessage>> onHistory;
				if (OnHistoryReceivedActions.TryGetValue(topic, out onHistory) && onHistory != null)
				{
					onHistory(historyList);
				}

				if (onFinish != null)
				{
					lock (MainThreadActions)
					{
						MainThreadActions.Add(onFinish);
					}
				}
				
			}));
		};

		lock (MainThreadActions)
		{
			MainThreadActions.Add(launchToMainThread);
		}
	}

	/// <summary>
	/// Replays subscriptions asked for while offline, then empties the queue.
	/// </summary>
	void client_Connected(object sender, EventArgs e)
	{
		IsConnectedInternal = true;
		ConnectionState = MqttConnectionState.Connected;

		foreach(KeyValuePair<string, Action> topicSubscription in SubscribeTopicsWhenConnected)
		{
			RegisterSubscription(topicSubscription.Key, topicSubscription.Value);
		}
		SubscribeTopicsWhenConnected.Clear();
	}

	/// <summary>
	/// Copies the keys first because assigning through the indexer while enumerating Keys would
	/// invalidate the enumerator. Afterwards every topic counts as unsubscribed, so
	/// UnsubscribeFromTopic ignores it until a new acknowledgement.
	/// </summary>
	void client_ConnectionLost(object sender, EventArgs e)
	{
		IsConnectedInternal = false;

		foreach(string key in new List<string>(IsSubscribedToTopic.Keys))
		{
			IsSubscribedToTopic[key] = false;
		}

		ConnectionState = MqttConnectionState.Disconnected;
	}
		
	/// <summary>
	/// Parses and queues the message under the _messages lock for Update to dispatch; unparsable
	/// payloads are dropped. Any non-Normal type also queues App.UpdatePlayerClan for the main
	/// thread. Returns true for every payload, parsed or not.
	/// </summary>
	bool client_PublishArrived(object sender, PublishArrivedArgs e)
	{
		lock (_messages)
		{
			ChatMessageObject message = ParseMessageJson((string)e.Payload);
			if (message != null)
			{
				_messages.Add(new ChatMessage(e.Topic, message));

				if (message.type != (int)ChatMessageObject.ChatMessageType.Normal)
				{
					//Possible membership change join/left we update our clan in profile
					lock (MainThreadActions)
					{
						MainThreadActions.Add(() =>
						{
							App.UpdatePlayerClan();
						});
					}
				}
			}
		}
		return true;
	}
		
	/// <summary>
	/// Acknowledgements for ids not recorded by RegisterSubscription are ignored. The topic's
	/// OnSubscribe callback is passed as onFinish, so it runs after the history handler has
	/// received the backlog, not at acknowledgement time.
	/// </summary>
	void client_Subscribed(object sender, CompleteArgs e)
	{
		string topic;
		if (!TopicMessageIds.TryGetValue(e.MessageID, out topic))
		{
			return;
		}
		
		IsSubscribedToTopic[topic] = true;
			
		Action onSubUpdate = null;
		OnSubscribedToTopic.TryGetValue(topic, out onSubUpdate);
		GetChatHistory(topic, onFinish:onSubUpdate);
	}

	/// <summary>
	/// Does nothing unless IsConnectedInternal is set. The handlers are detached before Disconnect,
	/// so the client's own events no longer reach these methods; Reconnect therefore calls
	/// client_ConnectionLost by hand.
	/// </summary>
	void Disconnect()
	{
		if (IsConnectedInternal)
		{
			IsConnectedInternal = false; 

            _client.Connected -= client_Connected;
            _client.ConnectionLost -= client_ConnectionLost;
            _client.PublishArrived -= client_PublishArrived;
            _client.Subscribed -= client_Subscribed;
			
			try
			{
				_client.Disconnect();
			}
			catch(Exception e)
			{
				Debug.LogWarning("Chat not connected " + e.ToString());
			}
		}
	}

	//Possible public messages that can be send when (clan is joined/left, membership post added/approved/deleted)
	public void PublishSomething(string topic, ChatMessageObject message)
	{
		// A message published while no client is connected is dropped, with no error and no
		// queueing.
		if (_client != null && _client.IsConnected)
		{
			JsonObject payload = CreateMessageJson(message);
			_client.Publish(
				topic,
				payload.ToString()
				);
		}
	}

	//Simplest way to reconnect is to make client_ConnectionLost happen
	public void Reconnect()
	{
		// Disconnect detaches the handlers, so the direct call to client_ConnectionLost is what
		// sets Disconnected; when the previous state was Connected, Update sees that change and
		// restarts the connect loop.
		if (_client != null && _client.IsConnected)
		{
			Disconnect();
			client_ConnectionLost(null, null);
		}
	}

	/// <summary>
	/// A later call for the same topic replaces the stored OnSubscribe callback, and each call
	/// sends a new Subscribe with its own message id.
	/// </summary>
	public void RegisterSubscription(string topic, Action OnSubscribe)
	{
		if (_client == null || !_client.IsConnected)
		{
			KeyValuePair<string, Action> topicSubscription = new KeyValuePair<string, Action>(topic, OnSubscribe);
			SubscribeTopicsWhenConnected.Add(topicSubscription);
			return;
		}

		Debug.Log("Subscribing to " + topic);
		
		int id = _client.Subscribe(topic);
		TopicMessageIds[id] = topic;

		OnSubscribedToTopic[topic] = OnSubscribe;
	}

	/// <summary>
	/// Does nothing when offline, for a null topic, or for a topic never acknowledged or already
	/// unsubscribed. Listeners stay registered until CleanListenersForTopic, and the unsubscribed
	/// callback is queued for the next Update.
	/// </summary>
	public void UnsubscribeFromTopic(string topic)
	{
		if (_client == null || !_client.IsConnected || topic == null)
		{
			return;
		}

		bool subscribed = false;
		if (IsSubscribedToTopic.TryGetValue(topic, out subscribed))
		{
			if (!subscribed)
			{
				return;
			}
			_client.Unsubscribe(new string[] { topic });
			IsSubscribedToTopic[topic] = false;
			Debug.Log("unsubscribed from topic " + topic);

			Action onUnsub;
			if (OnChatUnsubscribedActions.TryGetValue(topic, out onUnsub) && onUnsub != null)
			{
				lock (MainThreadActions)
				{
					MainThreadActions.Add(onUnsub);
				}
			}
		}
	}

	/// <summary>
	/// id, timestamp and gameID are set here for every message whatever the object holds, and
	/// message and mentions are written only for the Normal type. For requestor, player and clan,
	/// the nested metadata (and the clan's icon) must be non-null whenever the outer object is set,
	/// since they are read without checks.
	/// </summary>
	JsonObject CreateMessageJson(ChatMessageObject chatMessage)
	{
		JsonObject json = new JsonObject();
		json["id"] = UniqueId.Generate();
		json["timestamp"] = App.ServerTime;
		json["gameID"] = "battletanks";
		json["type"] = chatMessage.type;

		if (chatMessage.type == (int)ChatMessageObject.ChatMessageType.Normal)
		{ 
			json["message"] = chatMessage.message;
			if (chatMessage.mentions != null)
            {
				json["mentions"] = chatMessage.mentions;
            }
		}

		//user id needs to be set from server side
		if (chatMessage.requestor != null)
		{
			JsonObject requestor = new JsonObject();
			requestor["publicID"] = chatMessage.requestor.publicID;
            requestor["name"] = chatMessage.requestor.name;
            requestor["membershipCount"] = chatMessage.requestor.membershipCount;
            requestor["ownershipCount"] = chatMessage.requestor.ownershipCount;

            //user id needs to be set from server side
            JsonObject metadata = new JsonObject();
            metadata["countryFlagId"] = chatMessage.requestor.metadata.countryFlagId;
            metadata["rankId"] = chatMessage.requestor.metadata.rankId;
            metadata["totalScore"] = chatMessage.requestor.metadata.totalScore;
            requestor["metadata"] = metadata;

			json["requestor"] = requestor;
		}

		if (chatMessage.player != null)
		{
			JsonObject player = new JsonObject();
			player["publicID"] = chatMessage.player.publicID;
            player["name"] = chatMessage.player.name;
            player["membershipCount"] = chatMessage.player.membershipCount;
            player["ownershipCount"] = chatMessage.player.ownershipCount;

            //user id needs to be set from server side
            JsonObject metadata = new JsonObject();
            metadata["countryFlagId"] = chatMessage.player.metadata.countryFlagId;
            metadata["rankId"] = chatMessage.player.metadata.rankId;
            metadata["totalScore"] = chatMessage.player.metadata.totalScore;
            player["metadata"] = metadata;

			json["player"] = player;
		}
		
		if (chatMessage.clan != null)
        {
            JsonObject icon = new JsonObject();
            icon["pattern"] = chatMessage.clan.metadata.icon.pattern;
            icon["background"] = chatMessage.clan.metadata.icon.background;

            JsonObject clanMetadata = new JsonObject();
            clanMetadata["icon"] = icon;
            clanMetadata["minimumRank"] = chatMessage.clan.metadata.minimumRank;

            JsonObject clan = new JsonObject();
            clan["name"] = chatMessage.clan.name;
			clan["publicID"] = chatMessage.clan.publicID;
			clan["autoJoin"] = chatMessage.clan.autoJoin;
			clan["allowApplication"] = chatMessage.clan.allowApplication;
			clan["membershipCount"] = chatMessage.clan.membershipCount;
			clan["metadata"] = clanMetadata;

            json["clan"] = clan;
		}

		return json;
	}

	/// <summary>
	/// Returns null both for JSON that deserializes to null and for any exception, which is logged
	/// as a warning.
	/// </summary>
	ChatMessageObject ParseMessageJson(string json)
	{
		ChatMessageObject message = null;

		try
		{
			message = SimpleJson.SimpleJson.DeserializeObject<ChatMessageObject>(json);
			if(message == null)
            {
				return null;
            }
		}
		catch (System.Exception e)
		{
			Debug.LogWarning(e.ToString());
			return null;
		}

		return message;
	}
}
