/*
 * Passes a live-server update to event handlers: the server list, its last update time, whether
 * the update was automatic, and any exception, all held in getter-only properties.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using DortaTor.Models;

namespace DortaTor.Services
{
    /// <summary>
    /// Event payload describing the latest live servers.
    /// </summary>
    public sealed class LiveServersUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores each argument as given, with no null checks or copying.
        /// </summary>
        public LiveServersUpdatedEventArgs(
            IReadOnlyList<LiveServer> servers,
            DateTimeOffset? lastUpdated,
            bool automatic,
            Exception error)
        {
            Servers = servers;
            LastUpdated = lastUpdated;
            Automatic = automatic;
            Error = error;
        }

        public IReadOnlyList<LiveServer> Servers { get; }

        /// <summary>
        /// Nullable, so an update can carry no timestamp.
        /// </summary>
        public DateTimeOffset? LastUpdated { get; }

        public bool Automatic { get; }

        public Exception Error { get; }
    }
}
