using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using UnityEngine;

namespace Framework
{
    public static class CoroutineTasksExtensions
    {
        /// <summary>
        /// Runs the routine as a coroutine of the behaviour; the task finishes when it ends.
        /// </summary>
        public static CoroutineTask StartTask(this MonoBehaviour behaviour, IEnumerator routine)
        {
            var task = new CoroutineTask(behaviour, routine);
            task.Start();
            return task;
        }

        /// <summary>
        /// Runs the routine as a coroutine of the behaviour; the first value of type T that it yields ends it and is
        /// the task's result.
        /// </summary>
        public static CoroutineTask<T> StartTask<T>(this MonoBehaviour behaviour, IEnumerator routine)
        {
            var task = new CoroutineTask<T>(behaviour, routine);
            task.Start();
            return task;
        }

        /// <summary>
        /// StartTask for requests to a server: a lost connection, a timeout or a missing session is an expected
        /// outcome of those, so such faults are not reported as unobserved.
        /// </summary>
        public static CoroutineTask StartNetworkTask(this MonoBehaviour behaviour, IEnumerator routine)
        {
            var task = new NetworkTask(behaviour, routine);
            task.Start();
            return task;
        }

        public static CoroutineTask<T> StartNetworkTask<T>(this MonoBehaviour behaviour, IEnumerator routine)
        {
            var task = new NetworkTask<T>(behaviour, routine);
            task.Start();
            return task;
        }

        private static bool IsNetworkException(Exception e)
        {
            return e is TimeoutException || e is ObjectDisposedException || e is SocketException || e is IOException ||
                   e is WWWException || e is UnityWebRequestException;
        }

        private class NetworkTask : CoroutineTask
        {
            public NetworkTask(MonoBehaviour owner, IEnumerator routine) : base(owner, routine)
            {
            }

            protected override bool ShouldObserveException(Exception e)
            {
                return !IsNetworkException(e) && base.ShouldObserveException(e);
            }
        }

        private class NetworkTask<T> : CoroutineTask<T>
        {
            public NetworkTask(MonoBehaviour owner, IEnumerator routine) : base(owner, routine)
            {
            }

            protected override bool ShouldObserveException(Exception e)
            {
                return !IsNetworkException(e) && base.ShouldObserveException(e);
            }
        }
    }
}
