using System;
using System.Collections.Concurrent;

namespace Sellerix.SignalR.BaseHub.Hubs
{
    /// <summary>
    /// In-process record of connected users per hub. It is not shared between server instances, so
    /// a miss still falls back to the repository.
    /// </summary>
    public static class ConnectedUserCache
    {
        private static readonly ConcurrentDictionary<string, int> ConnectedUsers = new ConcurrentDictionary<string, int>();

        public static void Add(string hubId, string userId)
        {
            // The stored value counts the user's connections to this process.
            ConnectedUsers.AddOrUpdate(GetKey(hubId, userId), 1, (s, i) => i + 1);
        }

        /// <summary>
        /// Removes one connection; the entry goes with the last, unless an Add comes in between.
        /// </summary>
        public static void Remove(string hubId, string userId)
        {
            var key = GetKey(hubId, userId);
            var left = ConnectedUsers.AddOrUpdate(key, 0, (s, i) => i - 1);
            if (left <= 0)
                ConnectedUsers.TryRemove(new KeyValuePair<string, int>(key, left));
        }

        public static bool Contains(string hubId, string userId)
        {
            return ConnectedUsers.ContainsKey(GetKey(hubId, userId));
        }

        /// <summary>
        /// Joins hub id and user id with '_', for example "ChatHub" and "7" give "ChatHub_7".
        /// </summary>
        private static string GetKey(string hubId, string userId)
        {
            return $"{hubId}_{userId}";
        }
    }
}
