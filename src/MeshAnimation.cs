/*
 * Plays vertex animation by blending between a sequence of meshes. Start reads each frame's
 * vertices, normals and optional colors once and installs a new mesh on the MeshFilter. Update
 * then lerps the two frames around the fractional playhead _time into that mesh and advances the
 * playhead. _playDirection is 0 while stopped; Play and PlayReverse restart from the first or last
 * frame. Start sets playback going only when _playOnAwake is set, and leaves it stopped when there
 * are no frames. Every frame needs at least frame 0's vertex count, because Update indexes each
 * frame by it.
 */
using UnityEngine;

public partial class MeshAnimation : MonoBehaviour
{
  public enum Mode
  {
    Once,
    Loop,
    PingPong
  }

  [SerializeField]
  private Mesh[]          _frames;
  [SerializeField]
  private float           _framesPerSecond = 30f;
  [SerializeField]
  private bool            _playOnAwake = true;
  [SerializeField]
  private Mode            _mode = Mode.Loop;
  [SerializeField]
  private bool            _animateColors = false;

  public Mesh             _animatedMesh;
  private float           _time;
  private Color[][]       _colorFrames;
  private Color[]         _currentColorFrame;
  private int             _playDirection;
  private int currentFrame, nextFrame;

  void Start ()
  {
    if (_frames == null || _frames.Length == 0)
      return;

    if (_playOnAwake)
      _playDirection = 1;

    // A separate mesh is built so the frame assets themselves are never modified; triangles are
    // assigned after vertices so their indices fall in range.
    _animatedMesh = new Mesh();
    _animatedMesh.name = "AnimatedMesh";
    _animatedMesh.vertices = _frames[0].vertices;
    _animatedMesh.normals = _frames[0].normals;
    _animatedMesh.uv = _frames[0].uv;
    _animatedMesh.uv2 = _frames[0].uv2;
    _animatedMesh.colors = _frames[0].colors;
    _animatedMesh.triangles = _frames[0].triangles;
    // Reading frame data once here spares Update from fetching mesh arrays on every frame.
    _vertexFrames = new Vector3[_frames.Length][];
    _normalFrames = new Vector3[_frames.Length][];
    if (_animateColors)
      _colorFrames = new Color[_frames.Length][];
    for (int i = 0; i < _frames.Length; i++)
    {
      _vertexFrames[i] = _frames[i].vertices;
      _normalFrames[i] = _frames[i].normals;
      if (_animateColors)
        _colorFrames[i] = _frames[i].colors;
    }
    _currentVertexFrame = new Vector3[_animatedMesh.vertexCount];
    _currentNormalFrame = new Vector3[_animatedMesh.vertexCount];
    if (_animateColors)
      _currentColorFrame = new Color[_animatedMesh.vertexCount];

    GetComponent<MeshFilter>().sharedMesh = _animatedMesh;
  }

  public void Play()
  {
    _playDirection = 1;
    _time = 0;
  }

  public void PlayReverse()
  {
    _playDirection = -1;
    _time = _frames.Length - 1;
  }

  void Update ()
  {
    // Early exit
    if(_playDirection == 0)
      return;

    // For example, in Loop with 4 frames and _time 3.4, currentFrame is 3 and nextFrame 4, which
    // wraps to 0 below, so the last frame blends into the first.
    currentFrame = (int) _time;

    nextFrame = ((int) _time) + 1;

    if(_mode == Mode.Loop && nextFrame >= _frames.Length)
      currentFrame %= _frames.Length;
    if(_mode == Mode.Loop && nextFrame >= _frames.Length)
      nextFrame %= _frames.Length;

    if(_mode == Mode.Loop && currentFrame < 0)
      currentFrame = _frames.Length - 1;
    if(_mode == Mode.Loop && nextFrame < 0)
      nextFrame = _frames.Length - 1;

    if(_mode == Mode.PingPong && currentFrame >= _frames.Length)
      currentFrame = _frames.Length - 1;
    if((_mode == Mode.PingPong || _mode == Mode.Once) && nextFrame >= _frames.Length)
      nextFrame = _frames.Length - 1;

    if(_mode == Mode.PingPong && currentFrame < 0)
      currentFrame = 1;
    if(_mode == Mode.PingPong && nextFrame < 0)
      nextFrame = 1;

    // r is the fractional part of the playhead and weights the blend toward nextFrame; 3.4 gives
    // 0.4.
    float r = _time - currentFrame;
    for(int i = 0; i < _animatedMesh.vertexCount; i++)
    {
      _currentVertexFrame[i] = Vector3.Lerp(_vertexFrames[currentFrame][i], _vertexFrames[nextFrame][i], r);
      _currentNormalFrame[i] = Vector3.Lerp(_normalFrames[currentFrame][i], _normalFrames[nextFrame][i], r);
      if (_animateColors)
        _currentColorFrame[i] = Color.Lerp(_colorFrames[currentFrame][i], _colorFrames[nextFrame][i], r);
    }
    _animatedMesh.vertices = _currentVertexFrame;
    _animatedMesh.normals = _currentNormalFrame;
    if (_animateColors)
      _animatedMesh.colors = _currentColorFrame;

    // The playhead moves in frames, not seconds: at 30 fps with a 0.02 s frame it advances 0.6.
    _time += Time.deltaTime * _framesPerSecond * _playDirection;

    if(_mode == Mode.Once)
    {
      // Once stops as soon as the playhead passes either end, leaving the last blended pose on the
      // mesh.
      if (_time > _frames.Length - 1 || _time < 0)
        _playDirection = 0;
    }

    if(_mode == Mode.PingPong)
    {
      // PingPong flips direction at either end instead of wrapping.
      if (_time > _frames.Length - 1 || _time < 0)
        _playDirection *= -1;
    }
    
    if(_mode == Mode.Loop)
    {
      // Loop lets _time run up to Length so the last frame can blend into the first, then wraps.
      // With 4 frames, 4.2 forward becomes 0.2 and -0.3 backward becomes 3.7.
      if (_time > _frames.Length || _time < 0)
        _time -= _frames.Length * _playDirection;
    }
  }
}
