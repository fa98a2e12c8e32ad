/*
 * Shows a store list entry for a pack only while the player has no VIP end date, with
 * DateTime.MinValue meaning no subscription. Start sets the entry up once the app and profile
 * exist, and Update hides it as soon as an end date appears.
 */
using Framework;
using UnityEngine;

public class SubscriptionOnOffers : MonoBehaviour
{
    [SerializeField] private StoreListItem _listItem;
    [SerializeField] private PackItemData _item;
    
    private void Start()
    {
        if (Singleton<App>.IsValid && App.UserProfile != null)
        {
            if (App.UserProfile.VipEndingDate != System.DateTime.MinValue)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                // Setup gets a freshly built pack item from the data each time the entry is shown.
                _listItem.Setup(_item.CreatePackItem());
            }
        }
    }
    
    private void Update()
    {
        if (!Singleton<App>.IsValid || App.UserProfile == null)
            return;
        
        if (App.UserProfile.VipEndingDate != System.DateTime.MinValue && gameObject.activeInHierarchy)
        {
            gameObject.SetActive(false);
        }
        else if (App.UserProfile.VipEndingDate == System.DateTime.MinValue && !gameObject.activeInHierarchy)
        {
            gameObject.SetActive(true);
            _listItem.Setup(_item.CreatePackItem());
        }
    }
}
