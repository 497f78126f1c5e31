/*
 * Declares the contract that instance managers implement for controlling instances by ID: the
 * lifecycle calls, per-instance firewall rules and endpoints. It also covers provisioning settings
 * looked up per module and a running check made on an instance object. Outcomes come back as an
 * ActionResult, a bool or a plain Task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModuleShared;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// What an instance asks of the manager that manages it (local or remote).
    /// </summary>
    public interface IInstanceManager
    {
        IEnumerable<ProvisionSettingInfo> GetProvisionArguments(string ModuleName);

        bool InstanceIsRunning(AMPInstanceBase Spec);

        Task<ActionResult> StartInstance(Guid instanceId);

        Task<bool> StopInstance(Guid instanceId);

        Task SetSuspendInstance(Guid instanceId, bool Suspended);

        Task<ActionResult> UpgradeInstance(Guid instanceId, bool restartIfWasRunning = false, RunningTask withTask = null, bool skipCache = false);

        Task<ActionResult> ModifyCustomFirewallRule(Guid instanceId, int PortNumber, int Range, PortProtocol Protocol, string Description, bool Open);

        Task<IEnumerable<EndpointInfo>> GetApplicationEndpoints(Guid instanceId);
    }
}
