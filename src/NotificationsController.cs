/*
 * Queues on-screen notifications and shows them one at a time through an Animator. AddNotification
 * either appends an entry or raises the repeat count of a matching one. Update then runs a cycle:
 * show the head entry, count its display time, dismiss it, and wait for the hiding animation to
 * finish before showing the next. The Animator's state names and its Open bool tie this code to
 * the controller's states, while _timer and _dismissing carry the cycle between frames.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class NotificationsController : MonoBehaviour
{
	// Public Variables
		public bool Locked { private get; set; }
	
		
	// Private Variables
		[SerializeField] private Text _messagePanel1;
		[SerializeField] private Image _iconPanel1;
		[SerializeField] private Text _messagePanel2;
		[SerializeField] private Image _iconPanel2;
		[SerializeField] private Text _messagePanel3;
		[SerializeField] private Animator _animator;

		[SerializeField] private GameObject _panelFormat1;
		[SerializeField] private GameObject _panelFormat2;
        [SerializeField] private GameObject _panelFormat3;

		private const string openParameter = "Open";
		private const string hidingState = "Hiding";
        private const string entryState = "Default";

		/// <summary>
		/// Hash of the Open parameter, cached in Start so each SetBool call uses the hash instead
		/// of the string.
		/// </summary>
		private int _openParameterId;
		
		/// <summary>
		/// Created in Awake. Index 0 is the notification on screen or the next one to show.
		/// </summary>
		private List<Notification> _notifications;
		
		/// <summary>
		/// _timer counts the seconds the head entry has been shown. _dismissing is set from
		/// DissmissNotification until the animator reaches Hiding, and meanwhile it blocks the
		/// count branch and a repeat dismissal.
		/// </summary>
		private float _timer;
		private bool _dismissing;
		
		
	public class Notification
	{
		public string message;
        public Sprite icon;
        public int stackValue;
        public float showTime;
		
		public MessageType type;
	}
	
	public enum MessageType
	{
		IconText,
		TextIcon,
		Text
	}
	
	//Untiy Methods
	
		void Awake()
	{
		_notifications = new List<Notification>();
	}
	
	void Start()
	{
		_openParameterId = Animator.StringToHash(openParameter);
	}
	
	void Update()
	{
		if (_notifications.Count == 0 || Locked)
			return;

		// While the animator sits in Default, every frame calls ShowNotification, which sets Open
		// so the animator can leave that state.
		bool state1 = _animator.GetCurrentAnimatorStateInfo(0).IsName(entryState);
		bool state2 = _animator.GetCurrentAnimatorStateInfo(0).IsName(hidingState);
		bool hidding = false;
		if(state2)
		{
			// normalizedTime above 1 means the hiding clip has played through once. Reaching
			// Hiding also ends the dismissing phase.
			hidding = _animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 1;
			_dismissing = false;
		}
		
		if (state1 || (_timer <= 0 && hidding && !_dismissing))
		{
			ShowNotification();
		}
		else if(!state2 && !_dismissing)
		{
			// Open and counting. Text and icon are rewritten each frame so a stack count raised
			// while on screen appears at once; stackValue 2 turns "Saved" into "Saved (2)".
			_timer += Time.deltaTime;
			_messagePanel3.text = _messagePanel1.text = _messagePanel2.text = _notifications[0].message;
			
			if(_notifications[0].icon != null)
				_iconPanel1.sprite = _iconPanel2.sprite = _notifications[0].icon;

			if(_notifications[0].stackValue > 0)
			{
				_messagePanel1.text += " (" + _notifications[0].stackValue + ")";
				_messagePanel2.text += " (" + _notifications[0].stackValue + ")";
				_messagePanel3.text += " (" + _notifications[0].stackValue + ")";
			}
			
			// After showTime seconds (3 by default) the entry is removed and Open is cleared, so
			// the animator can hide the panel.
			if(_timer >= _notifications[0].showTime)				
				DissmissNotification();
		}
	}
	
	//Public Methods

	public void AddNotification(string message, float showTime = 3f)
	{
		// Matching uses Contains, so an existing entry whose text includes the new message, not
		// only an equal one, absorbs it. A repeat raises stackValue instead of queueing again, and
		// the first entry's showTime is kept.
		Notification notification = _notifications.Find(x => x.message.Contains(message));

		if (notification == null)
		{
			Notification newNotification = new Notification();
			newNotification.message = message;
			newNotification.stackValue = 0;
			newNotification.showTime = showTime;
			// This overload takes no icon, so it picks the text-only layout.
			newNotification.type = MessageType.Text;
			
			_notifications.Add(newNotification);
		}
		else
		{
			notification.stackValue++;
		}	
	}

    public void AddNotification(string message, Sprite icon, MessageType type, float showTime = 3f)
	{
		// Same matching as the text-only overload. A repeat keeps the first entry's icon and
		// layout.
		Notification notification = _notifications.Find(x => x.message.Contains(message));

		if(notification == null)
		{
			Notification newNotification = new Notification();
			newNotification.message = message;
			newNotification.icon = icon;
			newNotification.stackValue = 0;
			newNotification.showTime = showTime;
			newNotification.type = type;
			
			_notifications.Add(newNotification);
		}
		else
		{
			notification.stackValue++;
		}		
	}
	
	// Private Methods

	void ShowNotification()
	{
		_animator.SetBool(_openParameterId, true);
		_dismissing = false;
		
		_messagePanel3.text = _messagePanel1.text = _messagePanel2.text = _notifications[0].message;			

		if(_notifications[0].icon != null)
			_iconPanel1.sprite = _iconPanel2.sprite = _notifications[0].icon;

		// Exactly one of the three layout roots is left active. Each has its own message text, and
		// only the first two have icons.
		switch(_notifications[0].type)
		{
			case MessageType.IconText:
				_panelFormat1.SetActive(true);
                _panelFormat2.SetActive(false);
                _panelFormat3.SetActive(false);
				break;
			case MessageType.TextIcon:
                _panelFormat1.SetActive(false);
                _panelFormat2.SetActive(true);
                _panelFormat3.SetActive(false);
				break;
			case MessageType.Text:            
                _panelFormat1.SetActive(false);
                _panelFormat2.SetActive(false);
                _panelFormat3.SetActive(true);
				break;
		}		
		
		if(_notifications[0].stackValue > 0)
		{
			_messagePanel1.text += " (" + _notifications[0].stackValue + ")";
			_messagePanel2.text += " (" + _notifications[0].stackValue + ")";
			_messagePanel3.text += " (" + _notifications[0].stackValue + ")";
		}
	}

	public void DissmissNotification()
	{
		if(!_dismissing)
		{
			// A second call before the animator reaches Hiding removes nothing more. The timer is
			// reset here for the next entry.
			_dismissing = true;
			_animator.SetBool(_openParameterId, false);
			_timer = 0;
			_notifications.Remove(_notifications[0]);
		}
	}
}
