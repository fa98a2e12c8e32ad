/*
 * Shows an advice popup for a single Unity asset, turning on the button and text that fit the
 * asset's kind, and on acceptance fires the serialized event bound to that kind. TakeAdvise must
 * run before AcceptAdvise or RefuseAdvise, because both read the _advised object and _adviseType
 * it stores.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class AdviseEvent : UnityEngine.Events.UnityEvent<UnityEngine.Object>
{
    
}

public class AdvisePopupUnityObjectWindow : AdviseWindow
{
    /// <summary>
    /// Maps each AdviseType to the event fired on acceptance, and AcceptAdvise uses the first entry
    /// whose Type matches.
    /// </summary>
    [SerializeField]
    protected List<EventWrapper> _adviseEvents;
    
    [SerializeField]
    private Text _message;

    [SerializeField]
    private GameObject _garageAdviseButton;

    [SerializeField]
    private GameObject _customsAdviseButton;

    [SerializeField]
    private GameObject _recommendTankText;

    [SerializeField]
    private GameObject _recommendCustomsText;


    protected AdviseType _adviseType;
    protected UnityEngine.Object _advised;

    [Serializable]
    public struct EventWrapper
    {
        public AdviseType Type;
        public AdviseEvent Event;
    }

    public override void TakeAdvise(object advise)
    {
        // Objects that are not Unity objects are ignored, and the previous advice stays in place.
        if (advise is UnityEngine.Object)
            TakeAdvise(advise as UnityEngine.Object);
    }

    public override void TakeAdvise(UnityEngine.Object advise)
    {
        _advised = advise;
        // The kind comes from the object's runtime class. For example, a TankPatternData yields
        // Pattern, which shows only the customs button and customs text.
        _adviseType = ObjectToAdviseType(advise);

        _garageAdviseButton.SetActive(_adviseType == AdviseType.NewTank);
        _recommendTankText.SetActive(_adviseType == AdviseType.NewTank);

        _customsAdviseButton.SetActive(_adviseType == AdviseType.Decal || _adviseType == AdviseType.Pattern);
        _recommendCustomsText.SetActive(_adviseType == AdviseType.Decal || _adviseType == AdviseType.Pattern);
    }

    public override void AcceptAdvise()
    {
        TankAdvisor.RecordAcceptAdvice();

        // When no entry matches, the first listed entry is used instead.
        var index = _adviseEvents.FindIndex(w => _adviseType == w.Type);
        if (index < 0)
            index = 0;

        var eventWrapper = _adviseEvents[index];
        // An entry with all default fields (zero Type and null Event) is skipped, so neither the
        // event nor the analytics call fires for it.
        if (!eventWrapper.Equals(new EventWrapper()))
        {
            eventWrapper.Event.Invoke(_advised);
            Analytics.AcceptedTankAdvise(_advised, _adviseType);
        }
    }

    public void RefuseAdvise()
    {
        TankAdvisor.RecordRefuseAdvice();
        Analytics.RefusedTankAdvise(_advised, _adviseType);
    }

    protected AdviseType ObjectToAdviseType(UnityEngine.Object ob)
    {
        if (ob is TankData)
            return AdviseType.NewTank;
        if (ob is TankPatternData)
            return AdviseType.Pattern;
        if (ob is TankDecalData)
            return AdviseType.Decal;

        return AdviseType.None;
    }
}
