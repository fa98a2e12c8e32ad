/*
 * Keeps a grid's constraint in step with its rect size. When the fitter grows content vertically,
 * the column count becomes the number of cells that fit across the width. When it grows
 * horizontally, the row count becomes the number that fit in the height. It recalculates on start
 * and whenever the rect's dimensions change.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(ContentSizeFitter))]
[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(GridLayoutGroup))]
public class DynamicGridSize : UIBehaviour
{
    private GridLayoutGroup grid;
    private ContentSizeFitter fitter;
    private bool initialized = false;
    protected override void Awake()
    {
        base.Awake();
        grid = GetComponent<GridLayoutGroup>();
        fitter = GetComponent<ContentSizeFitter>();
        initialized = true;
    }

    protected override void Start()
    {
        base.Start();
        CalculateGridSize();
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        CalculateGridSize();
    }

    public void CalculateGridSize()
    {
        // Skips calls made before Awake has cached the grid and fitter.
        if (!initialized) { return; }
        var rectTransform = (transform as RectTransform);
        if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize && fitter.horizontalFit == ContentSizeFitter.FitMode.Unconstrained)
        {
            //grow along y axix
            int columns = (int)(rectTransform.rect.width / (grid.cellSize.x + grid.spacing.x));

            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
        }
        else if (fitter.verticalFit == ContentSizeFitter.FitMode.Unconstrained && fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize)
        {
            //grow along x axis
            int rows = (int)(rectTransform.rect.height / (grid.cellSize.y + grid.spacing.y));

            grid.constraint = GridLayoutGroup.Constraint.FixedRowCount;
            grid.constraintCount = rows;
        }
        else
        {
            return;
        }
    }
}
