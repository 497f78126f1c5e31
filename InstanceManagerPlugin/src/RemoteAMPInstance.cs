/*
 * Represents an instance hosted on a remote target, as seen through a RemoteInstanceManager. The
 * manager maps fetched summaries into these objects, attaches itself with SetRemoteManager, and
 * later merges fresh state into them through UpdateIfDifferentFrom. Host and URL are derived on
 * first read and cached, and port usage is fetched on demand through the manager's API.
 */
using System;
using System.Collections.Generic;
using ModuleShared;
using System.Linq;
using GSMyAdmin.Remote;

using AMPAPI;

namespace InstanceManagerPlugin
{
    internal class RemoteAMPInstance : AMPInstanceBase
    {
        /// <summary>
        /// Read by GetPortUsage and UpdateHost, so SetRemoteManager must run before either is used.
        /// </summary>
        private RemoteInstanceManager mgr;

        public void SetRemoteManager(RemoteInstanceManager mgr)
        {
            this.mgr = mgr;
        }
        public override void InstallDaemon()
        {
            
        }

        public override bool Running { get; set; } = false;

        
        public override void Refresh()
        {
            
        }

        public override void SaveChanges()
        {

        }

        public override void UninstallDaemon()
        {

        }

        public override IInstanceManager SourceInstanceManager { get => mgr; }

        private string CachedHost = null;
        private string CachedURL = null;

        private string UpdateHost()
        {
            var BlockedAddresses = new string[] { "localhost", "0.0.0.0", "127.0.0.1", "::", "[::1]" };
            CachedHost = BlockedAddresses.Contains(BrowsableHost) ? mgr.remoteHost.Host : BrowsableHost;
            return CachedHost;
        }

        public override IEnumerable<PortUsage> GetPortUsage()
        {
            return mgr.API.ADSModule.GetInstanceNetworkInfo(InstanceID.ToString()).UnwrapTask();
        }

        private string Host { get => CachedHost ?? UpdateHost(); }

        private string UpdateURL()
        {
            string hostname = Host.Contains(":") && !Host.StartsWith("[") ? "[" + Host + "]" : Host;
            CachedURL = string.Format("{0}://{1}:{2}/", Protocol, hostname, Port);
            return CachedURL;
        }

        /// <summary>
        /// Updates this instance's Running state if it's changed since our last refresh.
        /// </summary>
        /// <returns>True on reconfigure, false if no update was performed.</returns>
        internal bool UpdateIfDifferentFrom(InstanceStatus status)
        {
            // Running is always overwritten; the return value only reports whether it differed.
            bool willModify = !(Running == status.Running);
            Running = status.Running;
            return willModify;
        }

        internal bool UpdateIfDifferentFrom(AMPInstanceBase instance)
        {
            // Copies all six fields only when at least one differs; no other property of the
            // incoming instance is copied.
            bool willModify = Running != instance.Running ||
                AMPVersion != instance.AMPVersion ||
                Suspended != instance.Suspended ||
                AppState != instance.AppState ||
                ReleaseStream != instance.ReleaseStream ||
                FriendlyName != instance.FriendlyName;

            
            if (willModify)
            {
                Running = instance.Running;
                AMPVersion = instance.AMPVersion;
                Suspended = instance.Suspended;
                AppState = instance.AppState;
                ReleaseStream = instance.ReleaseStream;
                FriendlyName = instance.FriendlyName;
            }

            return willModify;
        }

        public override string URL => CachedURL ?? UpdateURL();

        public override IEnumerable<EndpointInfo> ApplicationEndpoints { get; set; }
    }
}
