/*
 * Keeps the row of chest slots in step with the user profile. After each server sync it rebinds
 * the profile's chest events. Once the chests tutorial is done, it also fetches slots from the
 * server. Each ChestItemUI is then redrawn from its slot. A slot chest plays its opening before
 * the rewards popup appears, while chests opened from the store go straight to the store rewards
 * popup. Before the tutorial is done, slot 0 gets the tutorial chest from the fourth battle on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Framework;
using UnityEngine;

public class ChestsController : MonoBehaviour
{
    [SerializeField]
    private List<ChestItemUI> _chests;
    [SerializeField]
    private GameObject _boxCanvas;
    [SerializeField]
    private ChestOpeningPopUp _chestPopUp;
    [SerializeField]
    private ChestRewardsPopUp _chestStorePopUp;

    void Awake()
    {
        // Subscribing and then calling the handler directly covers two cases: a profile that
        // already exists at wake, and every later sync.
        App.ServerSyncDone += App_ServerSyncDone;
        if(Singleton<App>.IsValid && App.UserProfile != null)
            App_ServerSyncDone();
    }
    void App_ServerSyncDone()
    {
        // Running coroutines (slot fetches, openings) are stopped on each sync. Each handler is
        // removed before it is added, so repeated syncs never stack duplicate subscriptions.
        StopAllCoroutines();
        App.UserProfile.ChestOpened -= ChestOpened;
        App.UserProfile.ChestOpened += ChestOpened;
        App.UserProfile.StoreChestOpened -= StoreChestOpened;
        App.UserProfile.StoreChestOpened += StoreChestOpened;
        UpdateChestSlots();
        UpdateChests();
        App.UserProfile.ChestSlots.EventChestsUpdated -= UpdateChests;
        App.UserProfile.ChestSlots.EventChestsUpdated += UpdateChests;
        if(!App.UserProfile.ChestsTutorialDone)
            HandleTutorialChest();
        // The chest area is shown only once the player has at least four battles.
        _boxCanvas.SetActive(App.UserProfile.Stats.Battles >= 4);
    }

    void UpdateChests()
    {
        // The loop runs over the profile's slot count and uses that index into _chests, so the
        // serialized list must be at least as long. Empty slots set up their UI with null.
        for(int i = 0; i < App.UserProfile.ChestSlots.Count; i++)
        {
            if(App.UserProfile.ChestSlots[i] != null)
            {
                _chests[i].SetUp(App.Chests.Get(App.UserProfile.ChestSlots[i].ItemId), i);
                _chests[i].EventOpenChest -= OpenChestPopUp;
                _chests[i].EventOpenChest += OpenChestPopUp;
            }
            else
                _chests[i].SetUp(null, i);
        }
    }
    void OnDestroy()
    {
        if(Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= App_ServerSyncDone;
            if(App.UserProfile != null)
            {
                App.UserProfile.ChestOpened -= ChestOpened;
                App.UserProfile.StoreChestOpened -= StoreChestOpened;
                App.UserProfile.ChestSlots.EventChestsUpdated -= UpdateChests;
            }
        }
    }

    public void UpdateChestSlots()
    {
        if(App.UserProfile.ChestsTutorialDone)
            StartCoroutine(GetChestSlot());
    }
    IEnumerator GetChestSlot()
    {
        var chestSlots = App.GetChestSlots();
        yield return chestSlots;
        // Slots are written only when the request succeeded, the profile still exists and a result
        // came back.
        if(!chestSlots.IsFaulted && App.UserProfile != null && chestSlots.Result != null)
            App.UserProfile.ChestSlots.InitializeChestSlots(chestSlots.Result.chestSlots);
    }
    public void ChestOpened(int slot, HandlerResponses.ChestRewards rewards)
    {
        StartCoroutine(HandleOpenChest(slot, rewards));
    }
    public void StoreChestOpened(ChestData chest, HandlerResponses.ChestRewards rewards)
    {
        _chestStorePopUp.ShowRewards(rewards);
    }

    IEnumerator HandleOpenChest(int slot, HandlerResponses.ChestRewards rewards)
    {
        // Waits for the slot's opening to finish before the rewards popup is shown.
        yield return _chests[slot].Chest.StartOpening();
        _chestPopUp.ShowRewards(rewards);
    }
    void OpenChestPopUp(int slot, bool startOpening)
    {
        // The last argument tells the popup whether this slot holds the tutorial chest.
        _chestPopUp.Init(slot, startOpening, _chests[slot].Data == App.TutorialChestData);
        _chests[slot].DisableTip();
    }
    public void ShowChestPopUp(int slot)
    {
        _chests[slot].ChestClicked();
    }

    public void HandleButtonStates(bool state)
    {
        foreach(ChestItemUI chest in _chests)
        {
            chest.gameObject.SetActive(state);
        }
    }
    void HandleTutorialChest()
    {
        if(App.UserProfile.Stats.Battles >= 4)
        {
            // The tutorial chest is put into slot 0 locally, with null for the other constructor
            // arguments and no server request.
            UserChestSlots.UserChestSlot chestSlot = new UserChestSlots.UserChestSlot(App.TutorialChestData.UniqueId, null, null, null, ChestData.Type.Common);
            App.UserProfile.ChestSlots[0] = chestSlot;
            _chests[0].SetUp(App.TutorialChestData, 0);
        }
    }
    public void DeleteChests()
    {
        for(int i = 0; i < _chests.Count; i++)
        {
            // A chest object is destroyed only when its profile slot is empty and the UI still
            // holds a chest.
            if(App.UserProfile.ChestSlots[i] == null && _chests[i].Chest != null)
            {
                _chests[i].DestroyChest();
            }
        }
    }
}
