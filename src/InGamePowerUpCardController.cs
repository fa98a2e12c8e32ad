/*
 * Spawns a card's power-up prefab at a position, activates its controller with a running id, then
 * network-spawns it.
 */
using UnityEngine;


public class InGamePowerUpCardController : MonoBehaviour
{
    private short _id;
    public void InitPowerUp(PowerUpCardData powerUpCard, TankController tankController, Vector3 position, bool server)
    {
        GameObject instance;
        PowerUpControllerBase pwControllerGo;
        instance = Instantiate(powerUpCard.ToSpawn, position, Quaternion.identity);
        pwControllerGo = instance.GetComponent<PowerUpControllerBase>();

        // Activate runs before Spawn so the initial serialized state already holds the card data.
        pwControllerGo.Activate(powerUpCard, tankController, position, _id);
        UnityEngine.Networking.NetworkServer.Spawn(instance);
        _id++;
    }
}
