/*
 * Keeps one countdown icon per power-up ItemType in this panel. Starting a power-up creates or
 * reuses the icon for its type and reinitialises it, while ending one removes and destroys that
 * icon. New icons come from a prefab and are parented under this object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PowerUpPanel : MonoBehaviour
{
    [SerializeField]
    private GameObject _powerUpIconItem;

    private List<PowerUpIconItem> _powerUpIconItems;

    private void Start()
    {
        _powerUpIconItems = new List<PowerUpIconItem>();
    }

    public void PowerUpStarted(PowerUpData powerUpData)
    {
        StartCoroutine(SetPowerUpPanel(powerUpData));
    }

    private IEnumerator SetPowerUpPanel(PowerUpData powerUpData)
    {
        // PowerUpStarted can arrive before Start creates the list, so the coroutine waits frame by
        // frame until the list exists.
        while (_powerUpIconItems == null)
        {
            yield return null;
        }

        //See if we include the same power up in the checking so we prevent adding them
        //and add them in the list again.
        PowerUpIconItem powerUpIconItem = _powerUpIconItems.Find(x => x && x.PowerUpData.ItemType == powerUpData.ItemType);
        if (!powerUpIconItem)
        {
            powerUpIconItem = Instantiate(_powerUpIconItem).GetComponent<PowerUpIconItem>();
            // Resetting localScale after parenting keeps the icon at unit scale under the panel.
            powerUpIconItem.transform.SetParent(transform);
            powerUpIconItem.transform.localScale = Vector3.one;
            powerUpIconItem.gameObject.SetActive(true);
            _powerUpIconItems.Add(powerUpIconItem);
        }

        powerUpIconItem.Init(powerUpData);
    }

    public void PowerUpEnded(PowerUpData powerUpData)
    {
        if (powerUpData == null)
        {
            return;
        }

        // Before Start runs there are no icons to remove, so an end arriving then is ignored.
        if (_powerUpIconItems != null)
        {
            PowerUpIconItem powerUpIconItem = _powerUpIconItems.Find(x => x && x.PowerUpData.ItemType == powerUpData.ItemType);
            if (powerUpIconItem)
            {
                _powerUpIconItems.Remove(powerUpIconItem);
                Destroy(powerUpIconItem.gameObject);
            }
        }
    }
}
