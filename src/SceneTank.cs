/*
 * Sets up a tank placed in a scene from inspector values, which the properties expose. Awake can
 * attach an AI controller with the chosen difficulty, turn off respawning, and apply a pattern and
 * a decal.
 */
using System;
using BRIBEVEL.Modules;
using UnityEngine;

public enum TankState
{
    Idle,
    Moving,
    Firing,
    Destroy
}

public class SceneTank : MonoBehaviour {

    #region properties

    #region localization

    public String Name { get { return _name.GetLocalized(); } }

    #endregion

    #region non-localization

    public TankData TankData { get { return _tankData; } }
    public TankNetwork.GameTeam Team { get { return _team; } }
    public bool HideEnergybar { get { return _hideEnergybar; } }
    public TankClientVisual Visual { get { return _visual; } }

    #endregion
    #endregion    

    #region data

    [SerializeField] BRIBEVEL.Modules.LocalizationKey _name;
    [SerializeField] TankData _tankData;
    [SerializeField] TankNetwork.GameTeam _team;
    [SerializeField] TankPatternData _pattern;
    [SerializeField] TankDecalData _decal;
    [SerializeField] bool _hideEnergybar;
    [SerializeField] bool _enableAI;
    [SerializeField] bool _dontRespawn;   
    [SerializeField] TankClientVisual _visual;
    [SerializeField] AIControllerClient.Dificult _dificult = AIControllerClient.Dificult.Easy;


    #endregion

    #region life cycle    

    private void Awake()
    {
        if (_enableAI)
        {
            var aiController = gameObject.AddComponent<AIControllerClient>();
            // Registers the TankController on this GameObject as the one the AI drives.
            aiController.RegisterControlable(GetComponent<TankController>());
            aiController.SetDificult(_dificult);
        }

        if (_dontRespawn)
        {
            // This needs a TankController on the same GameObject; if GetComponent returns null,
            // this line throws.
            GetComponent<TankController>().DontRespawn = true;
        }

        var cTank = GetComponent<TankVisualCustoms>();                      
        // Without TankVisualCustoms only the cosmetics are skipped, because the AI and respawn
        // setup above has already run.
        if (cTank == null)            
            return;
        if (_pattern != null)
        {
            // The pattern and the decal are each optional and are applied independently.
            var pattern = _pattern.CreatePatternItem();
            cTank.ApplyPattern(pattern);
        }
        if (_decal != null)
        {
            var decal = _decal.CreateDecalItem();
            cTank.ApplyDecal(decal);
        }
    }

    #endregion
}
