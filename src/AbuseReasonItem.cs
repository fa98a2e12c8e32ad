using System;
using UnityEngine;

/// <summary>
/// One reason row of ReportAbuseWindow: pressing it raises EventItemSelected with its reason, and
/// the window marks the selected row.
/// </summary>
public class AbuseReasonItem : MonoBehaviour
{
	[SerializeField]
	private MetagameHandlerClient.AbuseReason _reason;
	[SerializeField]
	private GameObject _selectedMark;

	public event Action<MetagameHandlerClient.AbuseReason> EventItemSelected;

	public MetagameHandlerClient.AbuseReason ItemReason
	{
		get { return _reason; }
	}

	public void Selected(bool selected)
	{
		if (_selectedMark != null)
		{
			_selectedMark.SetActive(selected);
		}
	}

	public void OnClick()
	{
		if (EventItemSelected != null)
		{
			EventItemSelected(_reason);
		}
	}
}
