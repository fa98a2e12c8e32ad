/*
 * On wake, keeps the level object whose index equals the current quality level, or the last one if
 * none matches, and destroys every other non-null entry.
 */
using UnityEngine;

public class LodChooser : MonoBehaviour
{
    [SerializeField]
    GameObject[] _lodLevels;

    void Awake()
    {
        var index = 0;
        GameObject retainedLod = null;

        foreach (var lod in _lodLevels)
        {
            retainedLod = lod;

            if (QualitySettings.GetQualityLevel() == index)
            {
                break;
            }
            ++index;
        }

        foreach (var lod in _lodLevels)
        {
            if (lod != retainedLod && lod != null)
            {
                Destroy(lod);
            }
        }
    }
}
