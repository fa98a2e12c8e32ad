/// <summary>
/// Where the metagame catalogue is published: the catalogue with a given shasum is at BaseUrl
/// followed by that shasum. A setting of the App object.
/// </summary>
public class MetagameCDN : UnityEngine.MonoBehaviour
{
    public string BaseUrl;
}
