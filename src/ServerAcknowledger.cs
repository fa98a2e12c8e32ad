/*
 * Acknowledges store orders with the server. Ack builds the request data and starts a coroutine
 * that waits for the metagame client's acknowledgement, then records the result on the ackable. It
 * relies on Awake having found a MetagameHandlerClient on the same GameObject.
 */
using Framework;
using Snapshot;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ServerAcknowledger : MonoBehaviour, Store.IAcknowledger
{
	private MetagameHandlerClient _metagameHandlerClient;

	private void Awake()
	{
		_metagameHandlerClient = GetComponent<MetagameHandlerClient>();
	}

	private IDictionary<string, object> GetAckRequestData(object obj)
	{
		IDictionary<string, object> ackRequestData = new Dictionary<string, object>();

		PackItemData.Item packItem = obj as PackItemData.Item;

		// Only piggy-bank pack items send extra data; every other ackable sends an empty
		// dictionary.
		if (obj is Store.IAckable && packItem != null && packItem.Data.Category == PackItemData.PackCategory.PiggyBank)
		{
			ackRequestData = App.PiggyBankManager.GetAckRequestData();
		}

		return ackRequestData;
	}

	public void Ack(Store.Order order, Store.IAckable ackable)
	{
		var data = GetAckRequestData(ackable);
		StartCoroutine(StoreAckRoutine(data, order, ackable));
	}

	IEnumerator StoreAckRoutine(IDictionary<string, object> data, Store.Order order, Store.IAckable ackable)
	{
		var task = _metagameHandlerClient.Acknowledge(data);

		yield return task;

		// A faulted task leaves Acked and the order unchanged. A false result marks the order
		// faulted with AckMismatch.
		if (!task.IsFaulted)
		{
			ackable.Acked = task.Result;
			if (!task.Result)
			{
				order.Fault(Store.OrderError.AckMismatch);
			}
		}
	}
}
