using AssetSystem;
using UnityEngine;

/// <summary>
/// The assets that code loads by name, with their asset ids.
/// </summary>
public static class Assets
{
    public static class Prefabs
    {
        public static readonly AssetReference<GameObject> SpecialOfferButton =
            new AssetReference<GameObject>(new GameObjectId("5e0c3a1f9b2d4c6e8a7f1b3d5c7e9a20", 100100000));

        public static readonly AssetReference<GameObject> SpecialOfferPopup =
            new AssetReference<GameObject>(new GameObjectId("8b4d2f6a1c3e4b5d9f0a2c4e6b8d0f31", 100100000));
    }
}
