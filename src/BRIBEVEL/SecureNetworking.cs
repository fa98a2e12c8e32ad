/*
 * Builds the request URL from a base, a path and escaped query parameters, then runs the GET as a
 * coroutine on the ModulesHost instance, so the callback runs on the main loop once the request
 * ends. When a login is given, the credentials go in a Basic Authorization header. A network error
 * gives the callback null; any HTTP status, error codes included, gives a Response, whose
 * IsSuccess checks for a 2xx code.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace BRIBEVEL
{
    /// <summary>
    /// HTTP GET with optional basic authentication; the callback runs on the main loop with the
    /// response, or with null when the request could not be made.
    /// </summary>
    public static class SecureNetworking
    {
        public class Response
        {
            public Response(long statusCode, string dataAsText)
            {
                StatusCode = statusCode;
                DataAsText = dataAsText;
            }

            public long StatusCode { get; private set; }
            public string DataAsText { get; private set; }

            public bool IsSuccess
            {
                get { return StatusCode >= 200 && StatusCode < 300; }
            }
        }

        public static void Get(string url, string path, string login = null, string password = null, Action<Response> callback = null, NameValueCollection queryParameters = null)
        {
            Modules.ModulesHost.Instance.StartCoroutine(GetTask(BuildUrl(url, path, queryParameters), login, password, callback));
        }

        private static string BuildUrl(string url, string path, NameValueCollection queryParameters)
        {
            var builder = new StringBuilder(url.TrimEnd('/'));
            if (!string.IsNullOrEmpty(path))
            {
                builder.Append('/').Append(path.TrimStart('/'));
            }
            if (queryParameters != null)
            {
                for (int i = 0; i < queryParameters.Count; i++)
                {
                    builder.Append(i == 0 ? '?' : '&');
                    // Keys and values are percent-escaped, and a null value counts as empty, so a
                    // key q with no value adds "?q=".
                    builder.Append(Uri.EscapeDataString(queryParameters.GetKey(i))).Append('=').Append(Uri.EscapeDataString(queryParameters[i] ?? string.Empty));
                }
            }
            return builder.ToString();
        }

        private static IEnumerator GetTask(string url, string login, string password, Action<Response> callback)
        {
            var request = UnityWebRequest.Get(url);
            if (!string.IsNullOrEmpty(login))
            {
                // The login and the password are joined with a colon and Base64-encoded from
                // UTF-8; a null password counts as empty.
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + (password ?? string.Empty)));
                request.SetRequestHeader("Authorization", "Basic " + credentials);
            }
            yield return request.Send();

            Response response = request.isNetworkError ? null : new Response(request.responseCode, request.downloadHandler.text);
            if (callback != null)
            {
                callback(response);
            }
        }
    }
}
