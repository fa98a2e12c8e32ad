using System;

namespace Framework
{
    /// <summary>
    /// The fault of a WWWTask whose request failed; the message is the request's error.
    /// </summary>
    public class WWWException : Exception
    {
        public WWWException(string error) : base(error)
        {
        }
    }
}
