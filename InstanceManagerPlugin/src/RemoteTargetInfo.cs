/*
 * Serializable description of a remote target as cached by RemoteInstanceManager: platform
 * details, IP addresses, datastores and container deployment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstanceManagerPlugin
{
    [Serializable]
    public class RemoteTargetInfo
    {
        public RemotePlatformInfo PlatformInfo { get; set; }

        /// <summary>
        /// Defaults to empty, so an unset list reads as empty rather than null.
        /// </summary>
        public IEnumerable<string> IPAddressList { get; set; } = Enumerable.Empty<string>();

        public IEnumerable<DatastoreSummary> Datastores { get; set; } = Enumerable.Empty<DatastoreSummary>();

        public bool DeploysInContainers { get; set; }
    }

    [Serializable]
    public class DatastoreSummary
    {
        public int Id { get; set; }

        public string FriendlyName { get; set; }
    }
}
