/*
 * Asset for one loading message: localized text, icon, display mode, an optional special
 * requirement and a fallback message asset.
 */
using UnityEngine;

[CreateAssetMenu]
public class LoadingMessageData : ScriptableObject
{
    public BRIBEVEL.Modules.LocalizationKey Message;
    public Sprite Icon;

    public enum ExhibitionMode { TextAndIcon, Drag, Control, JustText }
    public ExhibitionMode Mode;

    public enum SpecialRequirement { None, Touch3D}

    public SpecialRequirement requirement;
    public LoadingMessageData fallbackMessage;
}
