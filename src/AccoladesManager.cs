/*
 * Queues accolade pop-ups and shows them one at a time. ShowAccolade stores each request under an
 * increasing id. Update waits until the previously shown object is null or inactive. ShowCurrent
 * then fills the matching KillAccolade's text, activates it and drops the request. Nothing in this
 * class deactivates a shown accolade, so the next one only appears once something else hides it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AccoladesManager : MonoBehaviour
{
	/// <summary>
	/// Unity serializes enum fields by their numeric value, so changing these numbers remaps the
	/// entries already set in _accoladesList.
	/// </summary>
	public enum KillAccolades
	{
		DoubleKill = 0,
		TripleKill = 1,
		QuadKill = 2,
		MultiKill = 3,
		Revenge = 4,
		OneShot = 5,
		FirstKill = 6,
		Score = 7,
		HealthPickUp = 8,
		FireRatePowerUp = 9,
		DamagePowerUp = 10,
		BattleObjective = 11,
		DiamondPickUp = 12,
		CoinPickUp = 13,
		GasPickUp = 14,
		Assist = 15,
		FlagStolen = 16,
		FlagDropped = 17,
		FlagRecovered = 18,
		FlagCaptured = 19,
	}

	[System.Serializable]
	private struct KillAcoladesKeyValue
	{
		public KillAccolades accolade;
		public GameObject toShow;
	}

	[SerializeField]
	private List<KillAcoladesKeyValue> _accoladesList;

	/// <summary>
	/// Pending requests keyed by ids. The dictionary is created in Start, so ShowAccolade must not
	/// be called before this component's Start has run.
	/// </summary>
	private Dictionary<int,ShowAccoladeMessage> _toShow;
	private bool _canShow;
	private int ids = 0;
	private GameObject _showing = null;

	private void Start()
	{
		_toShow	= new Dictionary<int, ShowAccoladeMessage>();
		ids	= 0;
	}

	public void ShowAccolade(KillAccolades accolade, int score = 0, string message = "")
	{
		// Requests made while the component is disabled are dropped, not deferred.
		if(enabled)
		{
			ShowAccoladeMessage message1		= new ShowAccoladeMessage();
			message1.accolade					= accolade;
			message1.score						= score;
			message1.message					= message;
			_toShow.Add(ids++,message1);
		}
	}

	private void Update()
	{
		if(_toShow.Count > 0)
		{
			if(_showing == null || !_showing.activeInHierarchy)
			{
				ShowCurrent();
			}
		}
	}

	private void ShowCurrent()
	{
		ShowAccoladeMessage message = _toShow.Values.First();
		KillAcoladesKeyValue entry = _accoladesList.Find(x => x.accolade == message.accolade);
		KillAccolade killAccolade	= entry.toShow.GetComponent<KillAccolade>();

		// Score and pickup accolades display the score number, while the objective and flag kinds
		// below display the free-text message. Every other kind keeps its object's existing text.
		if(	message.accolade == KillAccolades.Score
		    ||  message.accolade == KillAccolades.GasPickUp
		    ||  message.accolade == KillAccolades.DiamondPickUp
		    ||  message.accolade == KillAccolades.CoinPickUp
		  )
		{
			if(killAccolade != null)
				killAccolade.SetText(message.score.ToString());
		}

		if(	message.accolade == KillAccolades.BattleObjective
		    ||  message.accolade == KillAccolades.FlagStolen
		    ||  message.accolade == KillAccolades.FlagDropped
		    ||  message.accolade == KillAccolades.FlagRecovered
		    ||  message.accolade == KillAccolades.FlagCaptured
		  )
		{
			if(killAccolade != null)
				killAccolade.SetText(message.message);
		}


		if(killAccolade != null)
		{
			killAccolade.gameObject.SetActive(true);
			_showing	= killAccolade.gameObject;
		}

		// The request is removed even when no KillAccolade component was found, so one bad entry
		// cannot stall the queue.
		_toShow.Remove(_toShow.Keys.First());
	}

	private struct ShowAccoladeMessage
	{
		public KillAccolades	accolade;
		public int				score;
		public string			message;
	}
}
