using UnityEngine;

namespace BRIBEVEL.Core.UserSpace
{
    /// <summary>
    /// The player's id, kept outside PlayerPrefs in an encrypted file of the persistent data folder,
    /// so the account is found again on the next launch.
    /// </summary>
    public static class KeychainAccess
    {
        private const string _fileName = "keychain";
        private const string _key = "BRIBEVEL.Keychain";

        public static string GetKeychainString()
        {
            var file = new SaveFile(_fileName, Application.persistentDataPath);
            if (!file.Exists)
            {
                return string.Empty;
            }
            try
            {
                return file.Read(_key);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Debug.LogWarning("Keychain unreadable: " + e.Message);
                return string.Empty;
            }
        }

        public static void SaveKeychainString(string value)
        {
            new SaveFile(_fileName, Application.persistentDataPath).Write(_key, value ?? string.Empty);
        }
    }
}
