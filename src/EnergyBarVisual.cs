/*
 * Raises EventDisabled each time this component is disabled, so listeners can react to the bar
 * being hidden.
 */
using UnityEngine;

public class EnergyBarVisual : MonoBehaviour
{
    public System.Action EventDisabled;

    private void OnDisable()
    {
        if (EventDisabled != null)
            EventDisabled();
    }
}
