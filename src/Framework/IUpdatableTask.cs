namespace Framework
{
    /// <summary>
    /// A task polled once a frame by the TaskUpdater until it is disposed.
    /// </summary>
    public interface IUpdatableTask
    {
        void Update();

        bool IsDisposed { get; }
    }
}
