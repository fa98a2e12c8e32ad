/*
 * Draws a row of battle-result cells under this transform, using a pool of child cells that Setup
 * tops up from the serialized cell template. Child 0 is left alone; children 1 to 20 show results
 * in order, and the rest are hidden.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class ClanWarSyncBattleBar : MonoBehaviour
{
    [SerializeField]
    GameObject _baseCell;

    LayoutGroup _layoutGroup;

    const int _upperLimit = 20;

    [Range(3, 20), SerializeField]
    int _maxBattles = 10;

    private void Start()
    {
        _layoutGroup = gameObject.GetComponent<LayoutGroup>();
    }

    public void Setup(List<ClanWarSyncBattleCell.ResultType> results)
    {
        var count = Math.Min(results.Count, _upperLimit);

        // Creates hidden cells until there are at least 21 children, so indices 1 to 20 always
        // exist. The cap is 20 results.
        for (var i = transform.childCount; i <= _upperLimit; i++)
        {
            var cellObj = InstantiateListItem(_baseCell, transform);
            cellObj.SetActive(false);
        }

        // Child i shows results[i - 1]. For example, with 3 results, child 1 is LEFT_EDGE, child 2
        // is MID, child 3 is RIGHT_EDGE, and children 4 to 20 are hidden. With one result, child 1
        // is LEFT_EDGE because that test comes first.
        for (var i = 1; i < transform.childCount; i++)
        {
            var cell = transform.GetChild(i);

            var active = i <= count;
            cell.gameObject.SetActive(active);

            if (active)
            {
                var cellType = ClanWarSyncBattleCell.CellType.MID;
                if (i == 1) {
                    cellType = ClanWarSyncBattleCell.CellType.LEFT_EDGE;
                } else if (i == count) {
                    cellType = ClanWarSyncBattleCell.CellType.RIGHT_EDGE;
                }

                cell.gameObject.GetComponent<ClanWarSyncBattleCell>().Setup(cellType, results[i - 1]);
            }
        }
    }

    static T GetRandomEnum<T>()
    {
        var A = Enum.GetValues(typeof(T));
        // Enum.GetValues includes aliases, so for ResultType WIN and LOSS each have a 2 in 5
        // chance and EMPTY has 1 in 5.
        T V = (T)A.GetValue(UnityEngine.Random.Range(0, A.Length));
        return V;
    }

    GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        var list_item = Instantiate(item);
        list_item.SetActive(true);
        list_item.transform.SetParent(parent);
        list_item.transform.localPosition = Vector3.zero;
        list_item.transform.localScale = Vector3.one;
        return list_item;
    }
}
