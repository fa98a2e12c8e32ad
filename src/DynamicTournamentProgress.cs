/*
 * Draws evenly spaced tick objects under a background rect, one per step, and turns on the first
 * child of each tick whose 1-based step is in the prize list. Init rebuilds from scratch on each
 * call, and the context menu entries run it with sample data.
 */
using System.Collections.Generic;
using UnityEngine;

public class DynamicTournamentProgress : MonoBehaviour
{

    [SerializeField]
    RectTransform _background;

    [SerializeField]
    GameObject _tickObject;

    int _total;
    List<int> _prizes;

    [ContextMenu("InitDefault")]
    void InitDefault()
    {
        var prizes = new List<int>();
        prizes.Add(4);
        prizes.Add(8);
        Init(8, prizes);
    }

    [ContextMenu("InitDefaultLos")]
    void InitDefaultLos()
    {
        var prizes = new List<int>();
        prizes.Add(3);
        Init(3, prizes);
    }
    public void Init(int total, List<int> prizes)
    {
        for (int i = _background.childCount - 1; i >= 0; i--)
            DestroyImmediate(_background.GetChild(i).gameObject);

        _total = total;
        _prizes = prizes;

        // Spacing is the integer width divided by the count: width 400 with 8 steps gives 50, so
        // tick i sits at (i + 1) * 50 and the last tick lands at x = 400.
        int steps = (int)_background.rect.width / _total;

        for (int i = 0; i < _total; i++)
        {
            var instance = Instantiate(_tickObject, Vector3.zero, Quaternion.identity, _background);
            var trans = instance.GetComponent<RectTransform>();
            trans.localScale = Vector3.one;
            trans.anchoredPosition = new Vector2((i + 1) * steps, 0);

            if (_prizes.Contains(i + 1))
            {
                //Show flag if Exists.
                trans.GetChild(0).gameObject.SetActive(true);
            }

            instance.SetActive(true);
        }
    }
}
