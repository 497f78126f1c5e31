/*
 * Holds a remote machine's descriptive platform details in a serializable IPlatformInfo. The
 * live-reading methods return 0 here.
 */
using ModuleShared;
using System;

namespace InstanceManagerPlugin
{
    [Serializable]
    public class RemotePlatformInfo : IPlatformInfo
    {
        public ProcessorInfo CPUInfo { get; set; }

        public int InstalledRAMMB { get; set; }

        public SupportedOS OS { get; set; }

        public string PlatformName { get; set; }

        public Architecture SystemType { get; set; }

        public VirtualizationType Virtualization { get; set; }

        public long GetFreeDiskSpaceMB(string baseDirectory = null)
        {
            return 0;
        }

        public int GetFreeRAMMB()
        {
            return 0;
        }

        public int GetLoadAvg()
        {
            return 0;
        }

        public int GetThreadQueueLength()
        {
            return 0;
        }

        /// <summary>
        /// Copies only the six descriptive properties; nothing measured by the Get methods is
        /// carried over.
        /// </summary>
        public static RemotePlatformInfo FromPlatformInfo(IPlatformInfo origin)
        {
            return new RemotePlatformInfo()
            {
                CPUInfo = origin.CPUInfo,
                InstalledRAMMB = origin.InstalledRAMMB,
                OS = origin.OS,
                PlatformName = origin.PlatformName,
                SystemType = origin.SystemType,
                Virtualization = origin.Virtualization
            };
        }
    }
}
