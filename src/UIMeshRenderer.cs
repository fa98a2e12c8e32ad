/*
 * Draws a skinned mesh through the UI canvas, in edit mode as well. While the component is enabled
 * it bakes the SkinnedMeshRenderer on the same object into one reusable Mesh every frame. It
 * passes that mesh and the renderer's shared material to the CanvasRenderer, and clears the canvas
 * output on disable.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[RequireComponent(typeof(CanvasRenderer))]
public class UIMeshRenderer : MonoBehaviour {


  #region private members
  private CanvasRenderer _canvasRenderer;
  private SkinnedMeshRenderer _skinedRenderer;
  private Mesh _mesh;
  #endregion
  #region mono game logic functions
  private void Awake() {
    _canvasRenderer = GetComponent<CanvasRenderer>();
    _skinedRenderer = GetComponent<SkinnedMeshRenderer>();
    // This single mesh is allocated once and overwritten by each bake.
    _mesh = new Mesh();
  }
  void OnEnable() {
    SetMesh();
  }
   
    void OnDisable() {
    if (_canvasRenderer != null) {
      _canvasRenderer.Clear();
    }
  }

  void Update() {
    SetMesh();
  }
  #endregion

  public void SetMesh() {
    // rebake the skinned mesh every frame.
    if (_canvasRenderer != null && _skinedRenderer != null) {
      _skinedRenderer.BakeMesh(_mesh);

      _canvasRenderer.SetMesh(_mesh);
      _canvasRenderer.SetMaterial(_skinedRenderer.sharedMaterial, null);
    }
  }
}
