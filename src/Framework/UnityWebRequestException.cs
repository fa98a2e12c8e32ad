using System;

namespace Framework
{
    /// <summary>
    /// The fault of a UnityWebRequestTask whose request failed with a network or HTTP error.
    /// </summary>
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(string error, long responseCode)
            : base(responseCode > 0 ? error + " (" + responseCode + ")" : error)
        {
        }
    }
}
