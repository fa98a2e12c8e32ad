/// <summary>
/// Engine sound and exhaust state of a tank visual.
/// </summary>
public enum EngineState
{
    Stopped,
    Idle,
    Accelerating
}
