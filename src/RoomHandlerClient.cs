/*
 * Declares an empty Unity component with no fields or behaviour.
 */
using Pomelo.DotNetClient;
using SimpleJson;
using UnityEngine;

public class RoomHandlerClient : MonoBehaviour
{
}
