// Stand-in for the VSSHARE screenshot-sharing plugin's API (TalroDor.SharingSystem).
using System.IO;
using Framework;
using UnityEngine;

namespace TalroDor.SharingSystem {

    public enum ButtonShareState
    {
        Hidden,
        Open
    }

    /// <summary>
    /// Keeps the last screenshot, written as a PNG to the Screenshots folder of the app's data, and
    /// the state of its share button. There is no renderer, so a screenshot is a blank screen-sized
    /// image.
    /// </summary>
    public static class VSSHARE
    {
        public static ButtonShareState ButtonState { get; private set; }

        public static Texture2D LastScreenshot { get; private set; }

        public static string LastScreenshotPath { get; private set; }

        public static void DOHideScreenshotIcon()
        {
            ButtonState = ButtonShareState.Hidden;
        }

        public static Task<Texture2D> DOTakeScreenShotTask()
        {
            var task = new ActionTask<Texture2D>();
            LastScreenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.ARGB32, false);
            string folder = Path.Combine(Application.persistentDataPath, "Screenshots");
            Directory.CreateDirectory(folder);
            LastScreenshotPath = Path.Combine(folder, "Screenshot" + Time.frameCount + ".png");
            File.WriteAllBytes(LastScreenshotPath, LastScreenshot.EncodeToPNG());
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
