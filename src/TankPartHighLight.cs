using UnityEngine;
using System.Collections;

/// <summary>
/// Generic highlights for a tank section.
/// </summary>
[RequireComponent(typeof(Projector))]
public class TankPartHighlight : MonoBehaviour {

	// Reference to CachedProjector
    private Projector _projector;

    /// <summary>
    /// Disable initial. Cache reference and create material instance for 
    /// independent blinking.
    /// </summary>
    void Awake()
    {
        _projector = GetComponent<Projector>();
        // Copying the material gives this projector its own instance, so changing its colour does
        // not recolour every other highlight that shares the asset.
        _projector.material = new Material(_projector.material);
        Stop();
    }

	/// <summary>
	/// Blink the section with the color from start to end.
	/// </summary>
	/// <param name="from">From.</param>
	/// <param name="to">To.</param>
	/// <param name="curve">Curve.</param>
    public void Blink(Color from, Color to, AnimationCurve curve)
    {
        // Awake sets the projector; this check only matters if Blink is called before Awake has
        // run on this object.
        if(_projector != null)
        {
			// Turn on projector
            _projector.enabled = true;
			// Start blinking
            StartCoroutine(BlinkCoroutine(from, to, curve));
        }
    }
	
	/// <summary>
	/// Stops the blinking projector
	/// </summary>
    public void Stop()
    {
        // StopAllCoroutines also ends any other coroutine on this component, not just the blink
        // loop.
        if(_projector != null)
        {
			// Turn off projector
            _projector.enabled = false;
			// Stop all blinking projectors
            StopAllCoroutines();
        }
    }
	
	/// <summary>
	/// Coroutine that makes the projector blink
	/// </summary>
	/// <returns>The coroutine.</returns>
	/// <param name="from">Color to cycle from.</param>
	/// <param name="to">Color to cycle to.</param>
	/// <param name="curve">Animation curve over time</param>
    private IEnumerator BlinkCoroutine(Color from, Color to, AnimationCurve curve)
    {
        // Time since the blink started, fed to the curve; it keeps growing, so the curve's wrap
        // mode decides whether the blink repeats.
        float current = 0.0f;
        while (true)
        {
			/// Modify colour of the projector
            _projector.material.color = Color.Lerp(from, to, curve.Evaluate(current));
            current += Time.deltaTime;
            // The loop only ends through Stop or when the object is disabled or destroyed; calling
            // Blink twice without Stop runs two loops writing the same colour.
            yield return new WaitForEndOfFrame();
        }
    }
}
