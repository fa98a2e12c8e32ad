namespace AssetSystem
{
    /// <summary>
    /// Positions of the game's data assets in the editor's create-asset menu.
    /// </summary>
    public enum ECreateAssetOrder
    {
        SoTank = 1
    }
}
