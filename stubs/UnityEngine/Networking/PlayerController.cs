// Stand-in for UNET's PlayerController: a connection's player object and its per-connection player id.
namespace UnityEngine.Networking
{
  /// <summary>
  /// Unlike UNET's PlayerController, this one has no MaxPlayersPerClient constant.
  /// </summary>
  public class PlayerController
  {
    public short playerControllerId = -1;
    public NetworkIdentity unetView;
    public GameObject gameObject;

    public PlayerController() { }

    public PlayerController(GameObject go, short playerControllerId)
    {
      gameObject = go;
      unetView = go.GetComponent<NetworkIdentity>();
      this.playerControllerId = playerControllerId;
    }

    public bool IsValid { get { return playerControllerId != -1; } }

    public override string ToString()
    {
      return string.Format("ID={0} NetworkIdentity NetID={1} Player={2}", playerControllerId,
        unetView != null ? unetView.netId.ToString() : "null", gameObject != null ? gameObject.name : "null");
    }
  }
}
