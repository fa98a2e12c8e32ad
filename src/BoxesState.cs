/*
 * Holds inspector references to four box state markers, but nothing in this class acts on them.
 */
using UnityEngine;

public class BoxesState : MonoBehaviour
{
    [SerializeField]
    private BoxStateInfo _box1;
    [SerializeField]
    private BoxStateInfo _box2;
    [SerializeField]
    private BoxStateInfo _box3;
    [SerializeField]
    private BoxStateInfo _box4;
}
