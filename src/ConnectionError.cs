/*
 * Shows the text from App.KeychainToShow in a label on start.
 */
using UnityEngine;
using UnityEngine.UI;

public class ConnectionError : MonoBehaviour {

    [SerializeField]
    Text _idValue;

    private void Start()
    {
        _idValue.text = App.KeychainToShow();
    }
}
