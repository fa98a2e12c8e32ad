using UnityEngine;

/// <summary>
/// Runs in the editor too, so nodes react to their path being deleted.
/// </summary>
[ExecuteInEditMode]
public class PathNode : MonoBehaviour
{
    #region private

    [SerializeField] private float _waitTime;
    [SerializeField][HideInInspector] private FlyPath _path;
    [SerializeField] private float _speedMultiplier = 1f;

    #endregion

    #region properties

    public System.Action EventOnArrive;

    public float SpeedMultiplier { get { return _speedMultiplier; }  set { _speedMultiplier = value; } }
    public float WaitTime { get { return _waitTime; } set { _waitTime = value; } }

    public FlyPath PathManager { get { return _path; } set { _path = value; } }

    #endregion

    #region events
   

    /// <summary>
    /// Outside play mode, a node whose owning path is gone removes its own GameObject.
    /// </summary>
    void Update()
    {
        //Cuando se ejecuta en el editor
        //y es destruido un flynode, comprobamos
        //que el padre (path bezier) también haya
        //sido destruido y destruimos
        if (!Application.isPlaying && _path == null)        
            DestroyImmediate(this.gameObject);        
    }

    public void Arrive()
    {
        if (EventOnArrive != null)
            EventOnArrive();
    }    

    void OnDestroy()
    {
        // Unregisters from the path only in the editor; at runtime the path list is left as it is.
        if (!Application.isPlaying && _path != null)
            _path.RemoveNode(this);
    }

    #endregion
}
