// Stand-in for the VSSHARE screenshot-sharing plugin's API (TalroDor.SharingSystem).
using Framework;
using UnityEngine;

namespace TalroDor.SharingSystem {

    public enum ButtonShareState
    {
        Hidden,
        Open
    }

    /// <summary>
    /// Keeps the last screenshot and the state of its share button. There is no renderer, so a
    /// screenshot is a blank screen-sized texture.
    /// </summary>
    public static class VSSHARE
    {
        public static ButtonShareState ButtonState { get; private set; }

        public static Texture2D LastScreenshot { get; private set; }

        public static void DOHideScreenshotIcon()
        {
            ButtonState = ButtonShareState.Hidden;
        }

        public static Task<Texture2D> DOTakeScreenShotTask()
        {
            var task = new ActionTask<Texture2D>();
            LastScreenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.ARGB32, false);
            task.Complete(LastScreenshot);
            return task;
        }

        public static void DOOpenScreenshotButton()
        {
            if (LastScreenshot != null)
            {
                ButtonState = ButtonShareState.Open;
            }
        }
    }
}
