/*
 * Shows advice for a buyable part upgrade and, on acceptance, records it, reports it and passes
 * the upgrade to one serialized event. The upgrade must first arrive through TakeAdvise(object),
 * because the Unity-object overload does nothing here.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class AdviseUpgrade : UnityEngine.Events.UnityEvent<TankData.Item.BuyablePartUpgrade>
{
    
}

public class AdvisePopupUpgradeWindow : AdviseWindow
{
    [SerializeField]
    protected EventUpgradeWrapper _adviseEvent;

   
    [Serializable]
    public struct EventUpgradeWrapper
    {
        public AdviseType Type;
        public AdviseUpgrade Event;
    }

    protected TankData.Item.BuyablePartUpgrade _advised;

    public override void TakeAdvise(object advise)
    {
        if (advise is TankData.Item.BuyablePartUpgrade)
            _advised = advise as TankData.Item.BuyablePartUpgrade;
    }

    public override void TakeAdvise(UnityEngine.Object advise)
    {
    }

    public override void AcceptAdvise()
    {
        TankAdvisor.RecordAcceptAdvice();

        Analytics.AcceptedTankAdvise(_advised, _adviseEvent.Type);

        _adviseEvent.Event.Invoke(_advised);
    }

    public void RefuseAdvise()
    {
        TankAdvisor.RecordRefuseAdvice();

        Analytics.RefusedTankAdvise(_advised, _adviseEvent.Type);

        // Only UpgradeClaim refusals store a refusal time.
        if (_adviseEvent.Type == AdviseType.UpgradeClaim)
            AdviseSuggestion.SetUpgradeClaimRefusalTime();
    }
}
