/*
 * Small overlay that shows a status message and hides itself after a delay.
 */
using UnityEngine;
using UnityEngine.UI;

public class Processing : MonoBehaviour
{
    [SerializeField]
    Text _label;

    public void Show(string message)
    {
        _label.text = message;
        gameObject.SetActive(true);
    }

    public void Hide(string message, float time = 1f)
    {
        _label.text = message;
        // Invoke looks up the method by name and calls the parameterless Hide after the delay in
        // seconds, leaving the new message visible until then.
        Invoke("Hide", time);
    }

    void Hide()
    {
        gameObject.SetActive(false);
    }
}
