/*
 * Turns a stored list of renderers on or off together, skipping null or destroyed entries.
 */
using UnityEngine;
using System.Collections.Generic;

public class RendererToggle : MonoBehaviour
{
    [SerializeField]
    [HideInInspector]
    List<Renderer> _renderers;

    public void SetState(bool active)
    {
        if (_renderers != null)
        {
            foreach (var r in _renderers)
            {
                if (r)
                {
                    r.enabled = active;
                }
            }
        }
    }
}
