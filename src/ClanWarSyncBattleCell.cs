/*
 * Renders one cell of the result bar. Setup picks mid or edge sprites for the border and the fill,
 * mirrors the fill horizontally on the left edge because both edges share one sprite, and tints
 * the fill by result.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClanWarSyncBattleCell : MonoBehaviour
{
    public enum CellType
    {
        LEFT_EDGE,
        MID,
        RIGHT_EDGE
    }

    public enum ResultType
    {
        WIN,
        LOSS,
        EMPTY,
        /// <summary>
        /// VICTORY and DEFEAT equal WIN and LOSS, so Setup colours them the same way.
        /// </summary>
        VICTORY = WIN,
        DEFEAT = LOSS
    }

    [SerializeField]
    Image _border;
    
    [SerializeField]
    Image _fill;

    [SerializeField]
    Sprite _midCell;

    [SerializeField]
    Sprite _edgeCell;

    [SerializeField]
    Sprite _midCellFill;

    [SerializeField]
    Sprite _edgeCellFill;

    [SerializeField]
    Color _redColor;

    [SerializeField]
    Color _blueColor;

    [SerializeField]
    Color _emptyColor;

    public void Setup(CellType cellType, ResultType resultType)
    {
        _border.sprite = cellType == CellType.MID ? _midCell : _edgeCell;
        _fill.sprite = cellType == CellType.MID ? _midCellFill : _edgeCellFill;
        // Only the fill is flipped. An x scale of -1 turns the edge fill to face the other way for
        // LEFT_EDGE.
        _fill.rectTransform.localScale = new Vector3(cellType == CellType.LEFT_EDGE ? -1 : 1, 1, 1);

        if (resultType == ResultType.WIN)
        {
            _fill.color = _blueColor;
        }
        else if (resultType == ResultType.LOSS)
        {
            _fill.color = _redColor;
        }
        else
        {
            _fill.color = _emptyColor;
        }
    }
}
