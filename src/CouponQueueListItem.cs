/*
 * A row that only displays a benefit string passed to Setup.
 */
using UnityEngine;
using UnityEngine.UI;

public class CouponQueueListItem : MonoBehaviour
{
    [SerializeField]
    Text _benefit;

    public void Setup(string benefit)
    {
        _benefit.text = benefit;
    }
}
