/*
 * Talks to one remote AMP target over HTTP and keeps a local cache of the instances it hosts.
 * Login stores a session token, then loads the target's platform details and instance list; most
 * other operations check that token and forward to the remote ADSModule API. UpdateInstances and
 * RefreshInstanceStatuses keep cachedRemoteInstances in step with the remote side, raising
 * InstanceStateChanged for instances that change or disappear. MakeInstanceRequest proxies
 * arbitrary API calls through a separate HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using ModuleShared;
using System.Threading.Tasks;
using AMPAPI;
using Newtonsoft.Json;
using System.IO;
using GSMyAdmin.Authentication;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// Handles the communication between us and a remote AMP instance.
    /// </summary>
    public class RemoteInstanceManager : IInstanceManager
    {
        /// <summary>
        /// Its LoginToken is the session state that IsLoggedIn tests and ClearLogin resets.
        /// </summary>
        internal AMPAPI.RemoteInstance API;
        readonly ILogger log;
        public event EventHandler<CreateInstanceStateChangedEventArgs> CreateInstanceStateChanged;

        /// <summary>
        /// Display name, used only in log messages.
        /// </summary>
        readonly string name;

        public AMPInstanceBase CurrentInstance { get; private set; }

        public CreateInstanceStage CurrentStage { get; private set; }

        /// <summary>
        /// Entries are added only by UpdateInstances and removed only by UpdateInstances and
        /// RefreshInstanceStatuses; all lookups match on InstanceID.
        /// </summary>
        readonly List<RemoteAMPInstance> cachedRemoteInstances = new List<RemoteAMPInstance>();

        public IReadOnlyList<AMPInstanceBase> Instances => cachedRemoteInstances?.AsReadOnly();

        /// <summary>
        /// Null until the first UpdateTargetInfo, so the properties below fall back to null, empty
        /// sequences or false.
        /// </summary>
        RemoteTargetInfo cachedTargetInfo = null;
        public IPlatformInfo Platform => cachedTargetInfo?.PlatformInfo;

        public bool IsLoggedIn => !string.IsNullOrEmpty(API.LoginToken);

        public IEnumerable<string> AvailableIPAddresses => cachedTargetInfo?.IPAddressList ?? Enumerable.Empty<string>();

        public IEnumerable<DatastoreSummary> Datastores => cachedTargetInfo?.Datastores ?? Enumerable.Empty<DatastoreSummary>();

        public bool DeploysInContainers => cachedTargetInfo?.DeploysInContainers ?? false;

        /// <summary>
        /// Used only by MakeInstanceRequest; the headers and 30-second timeout set in the
        /// constructor apply to every proxied call.
        /// </summary>
        readonly HttpClient cl = new HttpClient();
        internal readonly Uri remoteHost;
        /// <summary>
        /// One shared response object returned for every failure in MakeInstanceRequest.
        /// </summary>
        private readonly JSONRawResponse unavailable =
            new JSONRawResponse(new ErrorResponse("Instance Unavailable", "The requested instance is not available at this time."));

        public event EventHandler<InstanceEventArgs> InstanceStateChanged;

        public RemoteInstanceManager(ILogger log, IRunningTasksManager tasks, string displayName, Uri RemoteHost)
        {
            this.log = log;
            remoteHost = RemoteHost;
            name = displayName;
            API = new AMPAPI.RemoteInstance(RemoteHost);
            cl.DefaultRequestHeaders.Add("User-Agent", "AMP_ADS_REDIR/10");
            cl.DefaultRequestHeaders.Add("Accept", "application/json");
            cl.Timeout = TimeSpan.FromSeconds(30);
            
        }

        /// <summary>
        /// Makes an API request to the given instance.
        /// </summary>
        /// <param name="instance">AMP Instance</param>
        /// <param name="Args">Path of the instance to request.</param>
        /// <param name="RemoteEndPoint">IP Address of the remote client</param>
        /// <param name="reqHeaders">Dictionary of X-AMP- headers.</param>
        /// <param name="Body">Request body</param>
        /// <returns>API response if successful, or some sort of custom error data.</returns>
        public Task<JSONRawResponse> MakeInstanceRequest(Guid InstanceId, string Args, string RemoteEndPoint, IReadOnlyDictionary<string, string> RequestHeaders, JObject Body)
            => MakeInstanceRequest(Instances.FirstOrDefault(i => i.InstanceID == InstanceId), Args, RemoteEndPoint, RequestHeaders, Body);

        /// <summary>
        /// The Guid overload passes null when the ID is not cached, which throws here. A null Body
        /// or RequestHeaders also throws before anything is sent, since both are read outside the
        /// try.
        /// </summary>
        public async Task<JSONRawResponse> MakeInstanceRequest(AMPInstanceBase instance, string Args, string RemoteEndPoint, IReadOnlyDictionary<string, string> RequestHeaders, JObject Body)
        {
            if (instance == null)
            {
                throw new ArgumentNullException(nameof(instance));
            }

            string uriPath;
            if(instance.TargetID == instance.InstanceID)
            {
                uriPath = remoteHost.ToString() + Args;
            } else
            {
                uriPath = remoteHost.ToString() + $"API/ADSModule/Servers/{instance.InstanceID}/{Args}";
            }
            
            HttpRequestMessage rm = new HttpRequestMessage(HttpMethod.Post, uriPath)
            {
                Content = new StringContent(Body.ToString(Formatting.None)),
            };

            // X-Forwarded-For carries the client address and X-AMP-Origin the instance ID; only
            // X-AMP-Scheme is copied from the incoming headers.
            rm.Headers.Add("X-Forwarded-For", RemoteEndPoint);
            rm.Headers.Add("X-AMP-Origin", instance.InstanceID.ToString());

            if (RequestHeaders.ContainsKey("X-AMP-Scheme"))
            {
                rm.Headers.Add("X-AMP-Scheme", RequestHeaders["X-AMP-Scheme"]);
            }

            try
            {
                var rs = await cl.SendAsync(rm).ConfigureAwait(false);
                // A non-success status throws here and lands in the last catch, so it is reported
                // like a connection failure.
                rs.EnsureSuccessStatusCode();
                return new JSONRawResponse(await rs.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                log.Error($"RIM - Failure to make API call to {instance.InstanceName}: {ex.Message}");
                return unavailable;
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is TaskCanceledException)
            {
                // The 30-second client timeout surfaces as a cancellation and is logged as a
                // time-out.
                log.Error($"RIM for {name} - Failure to make API call to {instance.InstanceName} (Timed out): {ex.Message}");
                return unavailable;
            }
            catch (Exception ex)
            {
                log.Error($"RIM for {name} - Failure to make API call to {instance.InstanceName}: {ex.Message}");
                return unavailable;
            }
        }

        /// <summary>
        /// Without a token, every guarded method below fails or throws until Login succeeds again.
        /// </summary>
        public void ClearLogin()
        {
            API.LoginToken = null;
        }

        /// <summary>
        /// A null reply is a plain failure, and success false becomes a failure naming the remote
        /// authentication result. Any exception, including one from the two refreshes after a good
        /// login, becomes a connection failure message.
        /// </summary>
        public async Task<ActionResult> Login(string username, string password, string token = "")
        {
            try
            {
                log.Debug($"Logging into {name} at {API.BaseURI}...");
                var loginRequest = await API.Core.Login(username, password, token, false);

                if (loginRequest == null) return ActionResult.Failure;

                bool remoteSuccess = loginRequest.Value<bool>("success");
                var authResult = (AuthenticationResult)loginRequest.Value<int>("result");

                if (remoteSuccess)
                {
                    // Stored before the refreshes run, so IsLoggedIn is already true during them.
                    API.LoginToken = loginRequest.Value<string>("sessionID");
                    await UpdateTargetInfo();
                    await UpdateInstances();
                    return ActionResult.Success;
                }
                else
                {
                    string res = "The remote server rejected the login credentials: " + authResult.ToString().DeCamelCase();
                    log.Debug(res);
                    return ActionResult.FailureReason(res);
                }
                
            }
            catch(Exception ex)
            {
                string errReason = string.Format("Could not connect to the remote instance at {0}. ", API.BaseURI);
                log.WriteException(ex);
                // For a socket error the message ends with its error code passed through
                // DeCamelCase, instead of the outer exception text.
                if(ex.InnerException is System.Net.Sockets.SocketException sock)
                {
                    errReason += sock.SocketErrorCode.ToString().DeCamelCase();
                }
                else
                {
                    errReason += ex.Message;
                }
                return ActionResult.FailureReason(errReason);
            }
        }

        /// <summary>
        /// Replaces the whole cache that Platform, AvailableIPAddresses, Datastores and
        /// DeploysInContainers read from.
        /// </summary>
        async Task UpdateTargetInfo()
        {
            cachedTargetInfo = await API.ADSModule.GetTargetInfo();
        }

        /// <summary>
        /// Counts reported by UpdateInstances; total is computed from the other three, so it cannot
        /// drift from them.
        /// </summary>
        public struct UpdateInstancesResult
        {
            public int total { get => added + removed + changed; }
            public int added { get; set; }
            public int removed { get; set; }
            public int changed { get; set; }
            public static UpdateInstancesResult Zero { get; set; } = new UpdateInstancesResult(0, 0, 0);

            public UpdateInstancesResult(int added, int removed, int changed)
            {
                this.added = added;
                this.removed = removed;
                this.changed = changed;
            }
        }

        /// <summary>
        /// Reconciles the cache with the full remote list. Cached IDs missing from the reply are
        /// removed, each after raising InstanceStateChanged. New IDs are mapped into
        /// RemoteAMPInstance objects bound to this manager, while existing entries keep their
        /// state. A null reply returns Failure and leaves the cache alone. For example, cache {A,
        /// B} and reply {B, C} remove A, add C, and report added 1, removed 1, changed 2 - 1 = 1.
        /// </summary>
        public async Task<ActionResult<UpdateInstancesResult>> UpdateInstances()
        {
            var data = await API.ADSModule.GetInstances();
            
            if (data == null)
            {
                return ActionResult<UpdateInstancesResult>.Failure;
            }

            // Both queries are lazy. removed is copied with ToList before its loop, because
            // removing from a list while enumerating it throws. added is evaluated during its own
            // loop, against the cache as it changes.
            var added = data.Where(i => !cachedRemoteInstances.Any(c => c.InstanceID == i.InstanceID));
            var removed = cachedRemoteInstances.Where(i => !data.Any(d => d.InstanceID == i.InstanceID));

            var deleted = removed.ToList();
            foreach (var i in deleted)
            {
                InstanceStateChanged?.Invoke(this, new InstanceEventArgs(i));
                cachedRemoteInstances.Remove(i);

            }
            int addedCount = 0;
            foreach (var addedInstance in added)
            {
                var i = cachedRemoteInstances.Find(c => c.InstanceID == addedInstance.InstanceID);
                // Keeps at most one entry per InstanceID, even if the reply lists an ID twice.
                if(i == null)
                {
                    addedCount++;
                    i = PluginMain.mapper.Map<InstanceSummary, RemoteAMPInstance>(addedInstance);
                    i.SetRemoteManager(this);
                    cachedRemoteInstances.Add(i);
                }
            }
            

            return new ActionResult<UpdateInstancesResult>(true,  new UpdateInstancesResult()
            {
                added = addedCount,
                removed = deleted.Count,
                changed = cachedRemoteInstances.Count - addedCount
            });
        }

        /// <summary>
        /// Unlike the start, stop and upgrade methods, the setting and extract methods report a
        /// missing login as a failure result instead of throwing.
        /// </summary>
        public async Task<ActionResult> SetInstanceConfig(string InstanceName, string SettingNode, string SettingValue)
        {
            if (!IsLoggedIn)
            {
                return ActionResult<bool>.FailureReason("Not logged in");
            }

            return await API.ADSModule.SetInstanceConfig(InstanceName, SettingNode, SettingValue);
        }

        public async Task<ActionResult> HandoutInstanceConfigs(string ForModule, string SettingNode, List<string> SettingValues)
        {
            if (!IsLoggedIn)
            {
                return ActionResult.FailureReason("Not logged in");
            }

            bool ok = true;
            // Makes one remote call per cached instance and keeps going after a failure; an empty
            // cache yields success.
            foreach(RemoteAMPInstance i in cachedRemoteInstances)
            {
                var result = await API.ADSModule.HandoutInstanceConfigs(ForModule, SettingNode, SettingValues);
                ok = ok && result.Status;
            }

            return ActionResult.FromBool(ok);
        }



        /// <summary>
        /// Dispatches an order to all instances to extract the given archive to their instance root directories.
        /// </summary>
        /// <param name="SourceArchive">The archive to extract, post-__SOURCE__-expansion.</param>
        /// <returns></returns>
        public async Task<ActionResult> ExtractToAllInstances(string SourceArchive)
        {
            if (!IsLoggedIn)
            {
                return ActionResult<bool>.FailureReason("Not logged in");
            }

            log.Activity($"Performing bulk extract of {SourceArchive}");

            bool ok = true;
            foreach(var i in cachedRemoteInstances)
            {
                log.Debug($"Extracting on {i.InstanceName}...");
                // For example, an instance named "Alpha" gets the destination "__VDS__Alpha/".
                string destinationName = "__VDS__" + i.InstanceName + "/";

                var result = await API.FileManagerPlugin.ExtractArchive(SourceArchive, destinationName);
                // The result is success only if every extraction succeeded or no instances are
                // cached.
                ok = ok && result.Status;
            }
            return ActionResult.FromBool(ok);
        }

        /// <summary>
        /// Fetches fresh target info and statuses and merges them into the cache. A cached instance
        /// whose Running flag changed raises InstanceStateChanged. A status with an unknown ID, or
        /// a cached instance missing from the statuses, triggers a full UpdateInstances. Returns
        /// Success(true) only when that re-fetch ran and Success(false) when everything matched.
        /// Being logged out, any fetch exception, or null statuses give a failure.
        /// </summary>
        public async Task<ActionResult<bool>> RefreshInstanceStatuses()
        {
            if (!IsLoggedIn)
            {
                return ActionResult<bool>.FailureReason("Not logged in");
            }

            IEnumerable<InstanceStatus> statuses = null;
            try
            {
                await UpdateTargetInfo();
                statuses = await API.ADSModule.GetInstanceStatuses();
            }
            catch {
                return ActionResult<bool>.FailureReason("Remote target is unavailable");
            }

            bool doInstanceList = false;

            var modified = new List<RemoteAMPInstance>();
            var deleted = new List<RemoteAMPInstance>();

            if (statuses == null)
            {
                return ActionResult<bool>.FailureReason("Remote target returned no instances");
            }


            foreach (var instanceStatus in statuses)
            {
                var cachedInstance = cachedRemoteInstances.Find(instance => instance.InstanceID == instanceStatus.InstanceID);
                if (cachedInstance != null)
                {
                    if (cachedInstance.UpdateIfDifferentFrom(instanceStatus))
                    {
                        InstanceStateChanged?.InvokeSafe(this, new InstanceEventArgs(cachedInstance));
                        modified.Add(cachedInstance);
                    }
                    
                }
                else
                {
                    doInstanceList = true;
                }
            }

            // Missing instances are collected first and removed in a separate loop, since removing
            // inside this foreach would throw. They leave the cache here without an event, so the
            // following UpdateInstances no longer counts them as removed.
            foreach(var p in cachedRemoteInstances)
            {
                var f = statuses.FirstOrDefault(d => d.InstanceID == p.InstanceID);
                if(f == null)
                {
                    deleted.Add(p);
                    doInstanceList = true;

                }
            }

            foreach(var p in deleted)
            {
                cachedRemoteInstances.Remove(p);
            }

            if (doInstanceList)
            {
                // The result of UpdateInstances is not inspected.
                await UpdateInstances();
                return ActionResult<bool>.Success(true);
            } else
            {
                return ActionResult<bool>.Success(doInstanceList);
            }

        }

        public async Task<ActionResult> CreateInstance(AMPInstanceBase Spec, PostCreateAppActions AfterProvision = PostCreateAppActions.DoNothing, RunningTask WithTask = null, bool SkipCache = false)
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            return await API.ADSModule.CreateLocalInstance(Spec as LocalAMPInstance, AfterProvision);
        }

        public IEnumerable<string> GetAvailableModules()
        {
            
            return Enumerable.Empty<string>();
        }

        public IEnumerable<ProvisionSettingInfo> GetProvisionArguments(string ModuleName)
        {
            return API.ADSModule.GetProvisionArguments(ModuleName).UnwrapTask();
        }
        public IEnumerable<ProvisionSettingInfo> GetProvisionArguments(string ModuleName, bool ADS)
        {
            return GetProvisionArguments(ModuleName);
        }
        

        public bool InstanceIsRunning(AMPInstanceBase Spec)
        {
            return (Spec as RemoteAMPInstance).Running;
        }

        RemoteAMPInstance GetInstance(Guid InstanceID)
        {
            return cachedRemoteInstances.Find(r => r.InstanceID == InstanceID);
        }

        /// <summary>
        /// The status refresh lets the cache drop the instance once the remote side no longer
        /// reports it. The refresh's own result is ignored and the delete status is returned.
        /// </summary>
        public async Task<bool> RemoveInstance(Guid instanceId)
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            var deleteResult = await API.ADSModule.DeleteInstance(instanceId.ToString());
            await RefreshInstanceStatuses();

            return deleteResult.Status;
        }

        /// <summary>
        /// Unlike RemoveInstance and StopAllInstances, the start, stop and upgrade calls do not
        /// refresh statuses. The cached Running flag changes only on the next
        /// RefreshInstanceStatuses.
        /// </summary>
        public async Task<ActionResult> StartInstance(Guid instanceId)
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            return await API.ADSModule.StartInstance(instanceId.ToString());
        }

        public async Task<bool> StartAllInstances()
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            return (await API.ADSModule.StartAllInstances()).Status;
        }

        public async Task<bool> StopInstance(Guid instanceId)
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            return (await API.ADSModule.StopInstance(instanceId.ToString())).Status;
        }

        public async Task<bool> StopAllInstances()
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            var stopResult = await API.ADSModule.StopAllInstances();
            await RefreshInstanceStatuses();
            return stopResult.Status;
        }

        public async Task<ActionResult> UpgradeInstance(Guid instanceId, bool restartIfWasRunning = false, RunningTask withTask = null, bool skipCache = false)
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            return await API.ADSModule.UpgradeInstance(instanceId.ToString());
        }

        public async Task<bool> UpgradeAllInstances(bool RestartRunning)
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            return (await API.ADSModule.UpgradeAllInstances(RestartRunning)).Status;
        }

        public async Task SetSuspendInstance(Guid instanceId, bool Suspended)
        {
            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            await API.ADSModule.SetInstanceSuspended(instanceId.ToString(), Suspended);
        }

        public IEnumerable<ApplicationSpec> GetSupportedApplications()
        {
            return API.ADSModule.GetSupportedApplications().UnwrapTask();
        }

        public Task<ActionResult> ApplyInstanceConfiguration(Guid InstanceId, Dictionary<string, string> Args, RunningTask Task = null, bool RebuildConfiguration = false)
        {
            return API.ADSModule.ApplyInstanceConfiguration(InstanceId, Args, RebuildConfiguration);
        }

        public Task<ActionResult> ModifyCustomFirewallRule(Guid instanceId, int PortNumber, int Range, PortProtocol Protocol, string Description, bool Open)
        {
            return Task.FromResult(ActionResult.Success);
        }

        /// <summary>
        /// Lazy: each enumeration makes one remote port-usage call per cached instance, and
        /// CurrentlyInUsePorts does not de-duplicate port numbers.
        /// </summary>
        public IEnumerable<PortUsage> AllPortUsages => Instances.SelectMany(i => i.GetPortUsage());

        public IEnumerable<int> CurrentlyInUsePorts => AllPortUsages.Select(p => p.PortNumber);

        public async Task<ActionResult> ReconfigureInstance(AMPInstanceBase instanceToReconfigure, RunningTask Task = null)
        {
            // The type check comes first, so a non-remote instance gets a failure result even when
            // logged out.
            if(!(instanceToReconfigure is RemoteAMPInstance rai))
            {
                return ActionResult.FailureReason("This is not a Remote instance");
            }

            if (!IsLoggedIn)
            {
                throw new UnauthorizedAccessException();
            }

            // Sends the current values of these fields on the cached object; local edits to it are
            // pushed to the remote side by this call.
            return await API.ADSModule.UpdateInstanceInfo(rai.InstanceID.ToString(), rai.FriendlyName, rai.Description, rai.DaemonAutostart, rai.Suspended, rai.ExcludeFromFirewall, rai.IsContainerInstance, rai.ContainerMemoryMB, rai.ContainerSwapMB, rai.ContainerMemoryPolicy, rai.ContainerCPUs, rai.SpecificDockerImage);
        }

        public Task CloneInstance(AMPInstanceBase instance, string newInstanceName, string licenceKey, string newInstanceUsername, string newInstancePassword)
        {
            throw new NotImplementedException();
        }

        public Task<ActionResult> UpdateInstancePortMappings(Guid instanceID, Dictionary<string, int> PortMappings)
        {
            return API.ADSModule.SetInstanceNetworkInfo(instanceID, PortMappings);
        }

        public async Task<IEnumerable<EndpointInfo>> GetApplicationEndpoints(Guid instanceId)
        {
            return await API.ADSModule.GetApplicationEndpoints(instanceId);
        }
    }
}
