using System;
using System.Collections.Concurrent;
using Sellerix.Common;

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
            var now = CustomDate.Now;
            // The stored value is the latest connect time; Math.Max keeps an older write from
            // replacing a newer one.
            ConnectedUsers.AddOrUpdate(GetKey(hubId, userId), s => now, (s, i) => Math.Max(i, now));
        }

        public static void Remove(string hubId, string userId)
        {
            ConnectedUsers.TryRemove(GetKey(hubId, userId), out _);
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
