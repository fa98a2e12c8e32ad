using System;

namespace Framework
{
    /// <summary>
    /// A task finished from outside, typically by passing Complete as a callback. Complete and Throw may be called
    /// from any thread; the task then finishes on the engine loop.
    /// </summary>
    public class ActionTask : Task
    {
        public void Complete()
        {
            Finish(true);
        }

        public new void Throw(Exception e)
        {
            base.Throw(e);
        }
    }

    /// <summary>
    /// A task finished from outside with a result, e.g. <c>client.request(route, msg, task.Complete)</c>.
    /// </summary>
    public class ActionTask<T> : Task<T>
    {
        public void Complete(T result)
        {
            SetResult(result);
        }

        public new void Throw(Exception e)
        {
            base.Throw(e);
        }
    }
}
