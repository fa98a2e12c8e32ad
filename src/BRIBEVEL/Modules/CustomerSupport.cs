/*
 * Builds the help-desk link from the configured url and a query of escaped pairs (user id, source,
 * then the extra ticket data) and opens it with Application.OpenURL; with no url set it only logs
 * a warning.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Help desk: Show opens the new-ticket page (RemoteConfig "CustomerSupport".Url) with the
    /// player's id, the screen it was opened from and the extra ticket data in the query.
    /// </summary>
    public static class CustomerSupport
    {
        private class Config
        {
            public string Url;

            public static readonly Config Default = new Config();
        }

        private static string _userId;
        private static Dictionary<string, object> _ticketExtraData = new Dictionary<string, object>();

        public static void Initialize(string userId)
        {
            _userId = userId;
        }

        public static void SetTicketExtraData(Dictionary<string, object> extraData)
        {
            // Copies the dictionary, so the caller's later changes don't reach tickets; each call
            // replaces all earlier extra data.
            _ticketExtraData = new Dictionary<string, object>(extraData);
        }

        public static void Show(string source)
        {
            string url = RemoteConfig.Get("CustomerSupport", Config.Default).Url;
            if (string.IsNullOrEmpty(url))
            {
                Debug.LogWarning("CustomerSupport: no help desk url");
                return;
            }

            var query = new StringBuilder();
            AppendParameter(query, "userId", _userId);
            AppendParameter(query, "source", source);
            foreach (var data in _ticketExtraData)
            {
                // A null value becomes an empty parameter such as "level="; an extra key named
                // userId or source appears twice.
                AppendParameter(query, data.Key, data.Value == null ? null : data.Value.ToString());
            }
            Application.OpenURL(url + "?" + query);
        }

        private static void AppendParameter(StringBuilder query, string key, string value)
        {
            if (query.Length > 0)
            {
                query.Append('&');
            }
            // Escaping both sides keeps spaces, & and = from breaking the query: "a b" is sent as
            // a%20b.
            query.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
        }
    }
}
