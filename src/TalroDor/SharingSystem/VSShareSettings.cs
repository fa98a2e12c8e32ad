/*
 * Stores sharing settings as a Unity asset. The three serialized fields are edited in the
 * Inspector and exposed only through read-only getters. State is an auto-property that Unity does
 * not serialize, so its value exists only at runtime.
 */
using UnityEngine;

namespace TalroDor.SharingSystem { 
    
    public class VSShareSettings : ScriptableObject
    {
        [SerializeField]
        string shareText;
        [SerializeField]
        bool androidForceSDCardPermission = true;
        [SerializeField]
        bool showButtonShareWhenSceneRestartIfScreenshotAvailable = true;

        public ButtonShareState State { get; set; }

        public string ShareText
        {
            get
            {
                return shareText;
            }
        }

        /// <summary>
        /// Returns the field whose name also requires that a screenshot be available.
        /// </summary>
        public bool ShowButtonShareAtSceneRestart {
            get
            {
                return showButtonShareWhenSceneRestartIfScreenshotAvailable;
            }
        }

        public bool AndroidForceSDCardPermission
        {
            get
            {
                return androidForceSDCardPermission;
            }
        }
    }
}
