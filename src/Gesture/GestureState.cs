namespace Gesture {
    /// <summary>
    /// Two-finger gesture being recognised: Identifying until the movement shows rotate or zoom.
    /// </summary>
    public enum GestureState {
        None,
        Identifying,
        Rotating,
        Zooming
    }
}
