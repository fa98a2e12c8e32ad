/*
 * Each instance, on Start, activates only the child whose index equals a counter shared by all
 * instances and then increments it, so successive instances show children 0, 1, 2 and so on.
 */
using Framework;
using UnityEngine;

public class SnowController : MonoBehaviour
{
    //==================================================================================================================
    // PRIVATE ATTRIBUTES
    //==================================================================================================================

    private static int counter = 0;

    //==================================================================================================================
    // MessageHandler
    //==================================================================================================================

    private void Start()
    {
        for (int c=0; c<transform.childCount; ++c)
        {
            // Once the counter reaches or passes childCount, every child is deactivated.
            transform.GetChild(c).gameObject.SetActive(c == counter);
        }
        counter++;
    }
}
