using UnityEngine;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// A/B test switches of the player.
    /// </summary>
    public static class ABTest
    {
        private const string _keyNewTestsDisabled = "BRIBEVEL.ABTest.NewTestsDisabled";

        /// <summary>
        /// The player joins no test from now on; tests already joined stay. Kept across launches.
        /// </summary>
        public static void DisableNewTests()
        {
            if (PlayerPrefs.GetInt(_keyNewTestsDisabled, 0) == 1)
            {
                return;
            }
            PlayerPrefs.SetInt(_keyNewTestsDisabled, 1);
            PlayerPrefs.Save();
            Debug.Log("ABTest: new tests disabled");
        }
    }
}
