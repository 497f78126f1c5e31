using System;
using System.CodeDom.Compiler;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModuleShared;
using GSMyAdmin.Authentication;

namespace AMPAPI {
	[GeneratedCode("AMPAPI Generator", "1.2.0.0")]
	public class RemoteInstance {
		static HttpClient adsClient;
		static RemoteInstance() {
			adsClient = new HttpClient();
			adsClient.DefaultRequestHeaders.Add("Accept", "application/json");
			adsClient.DefaultRequestHeaders.Add("User-Agent", "BRIVIVIA/AMPAPI");
		}
		public RemoteInstance(Uri RemoteUri) {
			this.BaseURI = RemoteUri;
			this.ADSModule = new API_ADSModule(this);
			this.Core = new API_Core(this);
			this.FileManagerPlugin = new API_FileManagerPlugin(this);
		}

		public Uri BaseURI { get; set; }
		public string LoginToken { get; set; }

		public API_FileManagerPlugin FileManagerPlugin {get; private set;}
		public API_ADSModule ADSModule {get; private set;}
		public API_Core Core {get; private set;}

		private async Task<T> GetResponse<T>(string Module, string Method, object Parameters = null) {
			Uri uri = new Uri(BaseURI, $"API/{Module}/{Method}");
			JObject postData = (Parameters == null) ? new JObject() : JObject.FromObject(Parameters);
			postData.Add("SESSIONID", AMPSession.Current?.RemoteAuthToken?.ToString() ?? LoginToken);
			StringContent content = new StringContent(postData.ToString());
			string responseString = null;
			try {
				var response = await adsClient.PostAsync(uri, content).ConfigureAwait(false);
				responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				if (string.IsNullOrWhiteSpace(responseString))
					throw new Exception("Null/empty data from remote host");
				else 
					return JsonConvert.DeserializeObject<T>(responseString);
			} catch (TaskCanceledException) {
				Utilities.DefaultLogger.Error(FormattableStringFactory.Create("Timed out waiting for response from remote instance at {0}", BaseURI));
				throw;
			} catch (HttpRequestException ex) {
				Utilities.DefaultLogger.Error(FormattableStringFactory.Create("Failure communicating with {0} - check that the host is available and reachable.", BaseURI));
				Utilities.DefaultLogger.WriteExceptionDebug(ex);
				throw;
			} catch (Exception ex) {
				Utilities.DefaultLogger.Error(FormattableStringFactory.Create("Failure parsing API response"));
				Utilities.DefaultLogger.WriteException(ex);
				Utilities.DefaultLogger.Error((RawString)responseString);
				throw;
			}
		}

		private async Task<JObject> GetResponseDynamic(string Module, string Method, object Parameters = null) {
			Uri uri = new Uri(BaseURI, $"API/{Module}/{Method}");
			JObject postData = (Parameters == null) ? new JObject() : JObject.FromObject(Parameters);
			postData.Add("SESSIONID", AMPSession.Current?.RemoteAuthToken?.ToString() ?? LoginToken);
			StringContent content = new StringContent(postData.ToString());
			string responseString = null;
			try {
				var response = await adsClient.PostAsync(uri, content).ConfigureAwait(false);
				responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				if (string.IsNullOrWhiteSpace(responseString))
					throw new Exception("Null/empty data from remote host");
				else
					return (JObject) JsonConvert.DeserializeObject(responseString);
			} catch (TaskCanceledException) {
				Utilities.DefaultLogger.Error(FormattableStringFactory.Create("Timed out waiting for response from remote instance at {0}", BaseURI));
				throw;
			} catch (HttpRequestException ex) {
				Utilities.DefaultLogger.Error(FormattableStringFactory.Create("Failure communicating with {0} - check that the host is available and reachable.", BaseURI));
				Utilities.DefaultLogger.WriteExceptionDebug(ex);
				throw;
			} catch (Exception ex) {
				Utilities.DefaultLogger.Error(FormattableStringFactory.Create("Failure parsing API response"));
				Utilities.DefaultLogger.WriteException(ex);
				Utilities.DefaultLogger.Error((RawString)responseString);
				throw;
			}
		}
		
		public class API_ADSModule {
			RemoteInstance remote;
			internal API_ADSModule(RemoteInstance remote) { this.remote = remote; }

			/// <summary>Return list of applications that are supported locally on this ADS instance</summary>
			public Task<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.ApplicationSpec>> GetSupportedApplications() {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.ApplicationSpec>>("ADSModule", "GetSupportedApplications", new {});
			}

			public Task RefreshRemoteConfigStores() {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.ApplicationSpec>>("ADSModule", "RefreshRemoteConfigStores", new {});
			}

			/// <summary>Get a list of all registered AMP instances</summary>
			public Task<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.InstanceSummary>> GetInstances() {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.InstanceSummary>>("ADSModule", "GetInstances", new {});
			}

			public Task<InstanceManagerPlugin.InstanceSummary> GetGroup(System.Guid GroupId) {
				return remote.GetResponse<InstanceManagerPlugin.InstanceSummary>("ADSModule", "GetGroup", new{GroupId});
			}

			/// <summary>Get a list of all locally registered AMP instances</summary>
			public Task<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.InstanceSummary>> GetLocalInstances() {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.InstanceSummary>>("ADSModule", "GetLocalInstances", new {});
			}

			/// <summary>Get instance information for every instance for which I have authorized access</summary>
			public Task<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.InstanceStatus>> GetInstanceStatuses() {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.InstanceStatus>>("ADSModule", "GetInstanceStatuses", new {});
			}

			/// <summary>Check this ADS instance is suitable for provisioning instances on</summary>
			public async Task<Newtonsoft.Json.Linq.JToken> GetProvisionFitness() {
				return await remote.GetResponseDynamic("ADSModule", "GetProvisionFitness", new {});
			}

			public Task<ActionResult> AttachADS(string Friendly, bool IsHTTPS, string Host, int Port, System.Guid InstanceID) {
				return remote.GetResponse<ActionResult>("ADSModule", "AttachADS", new{Friendly, IsHTTPS, Host, Port, InstanceID});
			}

			/// <summary>Retrieve data that hints Controller elements at this ADS.</summary>
			/// <remarks>Can be an AMP instance, or ADS. Used to display ADS instances in controller interface next to AMPs.</remarks>
			public Task<InstanceManagerPlugin.RemoteTargetInfo> GetTargetInfo() {
				return remote.GetResponse<InstanceManagerPlugin.RemoteTargetInfo>("ADSModule", "GetTargetInfo", new {});
			}

			/// <summary>Removes an attached target and stops tracking it.</summary>
			/// <remarks>Stops tracking controller assigned to remote target</remarks>
			public Task<ActionResult> DetachTarget(System.Guid Id) {
				return remote.GetResponse<ActionResult>("ADSModule", "DetachTarget", new{Id});
			}

			/// <summary>Convert an unmanaged (legacy) AMP instance to a 'managed' (ADS) instance</summary>
			public Task<ActionResult> ConvertToManaged(string InstanceName) {
				return remote.GetResponse<ActionResult>("ADSModule", "ConvertToManaged", new{InstanceName});
			}

			public Task<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.PortUsage>> GetInstanceNetworkInfo(string InstanceName) {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<InstanceManagerPlugin.PortUsage>>("ADSModule", "GetInstanceNetworkInfo", new{InstanceName});
			}

			/// <summary>Create a new instance on a target instance/ADS</summary>
			public Task<ActionResult> CreateInstance(System.Guid TargetADSInstance, System.Guid NewInstanceId, string Module, string InstanceName, string FriendlyName, string IPBinding, int PortNumber, string AdminUsername, string AdminPassword, System.Collections.Generic.Dictionary<string, string> ProvisionSettings, bool AutoConfigure, InstanceManagerPlugin.PostCreateAppActions PostCreate, bool StartOnBoot, string DisplayImageSource) {
				return remote.GetResponse<ActionResult>("ADSModule", "CreateInstance", new{TargetADSInstance, NewInstanceId, Module, InstanceName, FriendlyName, IPBinding, PortNumber, AdminUsername, AdminPassword, ProvisionSettings, AutoConfigure, PostCreate, StartOnBoot, DisplayImageSource});
			}

			/// <summary>
			/// Create a new instance on the local ADS instance
			/// </summary>
			/// <param name="Instance">Instance to create</param>
			/// <param name="PostCreate">How the application should set itself up after creation - for example automatically starting the instance.</param>
			public Task<RunningTask> CreateLocalInstance(InstanceManagerPlugin.LocalAMPInstance Instance, InstanceManagerPlugin.PostCreateAppActions PostCreate = InstanceManagerPlugin.PostCreateAppActions.DoNothing) {
				return remote.GetResponse<RunningTask>("ADSModule", "CreateLocalInstance", new{Instance, PostCreate});
			}

			/// <summary>Set the value on a configuration element on a local instance.</summary>
			public Task<ActionResult> SetInstanceConfig(string InstanceName, string SettingNode, string Value) {
				return remote.GetResponse<ActionResult>("ADSModule", "SetInstanceConfig", new{InstanceName, SettingNode, Value});
			}

			/// <summary>Sequentially set instance configuration elements for each registered instance of a type.</summary>
			/// <remarks>Used for bulk-updating configuration elements for existing instances using rotating selections</remarks>
			public Task<ActionResult> HandoutInstanceConfigs(string ForModule, string SettingNode, System.Collections.Generic.List<string> Values) {
				return remote.GetResponse<ActionResult>("ADSModule", "HandoutInstanceConfigs", new{ForModule, SettingNode, Values});
			}

			/// <summary>
			/// Get the list of setting requirements for an application on this instance
			/// </summary>
			/// <param name="ModuleName">the 'short name' for the application to obtain requirements for - for example, Minecraft</param>
			public Task<System.Collections.Generic.IEnumerable<ModuleShared.ProvisionSettingInfo>> GetProvisionArguments(string ModuleName) {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<ModuleShared.ProvisionSettingInfo>>("ADSModule", "GetProvisionArguments", new{ModuleName});
			}

			/// <summary>Test a user's credentials against an AMP ADS instance</summary>
			public Task<ActionResult> TestADSLoginDetails(string url, string username, string password) {
				return remote.GetResponse<ActionResult>("ADSModule", "TestADSLoginDetails", new{url, username, password});
			}

			public Task<ActionResult> RegisterTarget(string controllerUrl, string myUrl, string username, string password, string friendlyName) {
				return remote.GetResponse<ActionResult>("ADSModule", "RegisterTarget", new{controllerUrl, myUrl, username, password, friendlyName});
			}

			public Task<ActionResult> SetInstanceSuspended(string InstanceName, bool Suspended) {
				return remote.GetResponse<ActionResult>("ADSModule", "SetInstanceSuspended", new{InstanceName, Suspended});
			}

			public Task<ActionResult> SetInstanceNetworkInfo(System.Guid InstanceId, System.Collections.Generic.Dictionary<string, int> PortMappings) {
				return remote.GetResponse<ActionResult>("ADSModule", "SetInstanceNetworkInfo", new{InstanceId, PortMappings});
			}

			public Task<ActionResult> UpgradeInstance(string InstanceName) {
				return remote.GetResponse<ActionResult>("ADSModule", "UpgradeInstance", new{InstanceName});
			}

			public Task<ActionResult> StartAllInstances() {
				return remote.GetResponse<ActionResult>("ADSModule", "StartAllInstances", new{});
			}

			public Task<ActionResult> StopAllInstances() {
				return remote.GetResponse<ActionResult>("ADSModule", "StopAllInstances", new{});
			}

			public Task<ActionResult> UpgradeAllInstances(bool RestartRunning) {
				return remote.GetResponse<ActionResult>("ADSModule", "UpgradeAllInstances", new{RestartRunning});
			}

			public Task<ActionResult> StartInstance(string InstanceName) {
				return remote.GetResponse<ActionResult>("ADSModule", "StartInstance", new{InstanceName});
			}

			public Task<ActionResult> RestartInstance(string InstanceName) {
				return remote.GetResponse<ActionResult>("ADSModule", "RestartInstance", new{InstanceName});
			}

			public Task<ActionResult> StopInstance(string InstanceName) {
				return remote.GetResponse<ActionResult>("ADSModule", "StopInstance", new{InstanceName});
			}

			public Task<ActionResult> DeleteInstance(string InstanceName) {
				return remote.GetResponse<ActionResult>("ADSModule", "DeleteInstance", new{InstanceName});
			}

			public Task<ActionResult> ExtractEverywhere(string SourceArchive) {
				return remote.GetResponse<ActionResult>("ADSModule", "ExtractEverywhere", new{SourceArchive});
			}

			public async Task<Newtonsoft.Json.Linq.JToken> Servers(string id, Newtonsoft.Json.Linq.JObject Data) {
				return await remote.GetResponseDynamic("ADSModule", "Servers", new{id, Data});
			}

			public Task<ActionResult> ApplyInstanceConfiguration(System.Guid InstanceId, System.Collections.Generic.Dictionary<string, string> Args, bool RebuildConfiguration) {
				return remote.GetResponse<ActionResult>("ADSModule", "ApplyInstanceConfiguration", new{InstanceId, Args, RebuildConfiguration});
			}

			public Task<ActionResult> UpdateInstanceInfo(string InstanceId, string FriendlyName, string Description, bool StartOnBoot, bool Suspended, bool ExcludeFromFirewall, bool RunInContainer, int ContainerMemory, int ContainerSwap, InstanceManagerPlugin.ContainerMemoryPolicy MemoryPolicy, float ContainerMaxCPU, string ContainerImage) {
				return remote.GetResponse<ActionResult>("ADSModule", "UpdateInstanceInfo", new{InstanceId, FriendlyName, Description, StartOnBoot, Suspended, ExcludeFromFirewall, RunInContainer, ContainerMemory, ContainerSwap, MemoryPolicy, ContainerMaxCPU, ContainerImage});
			}

			public Task<System.Collections.Generic.List<InstanceManagerPlugin.EndpointInfo>> GetApplicationEndpoints(System.Guid instanceId) {
				return remote.GetResponse<System.Collections.Generic.List<InstanceManagerPlugin.EndpointInfo>>("ADSModule", "GetApplicationEndpoints", new{instanceId});
			}

		}
		public class API_Core {
			RemoteInstance remote;
			internal API_Core(RemoteInstance remote) { this.remote = remote; }

			/// <summary>Return log entries from the AMP instance's internal audit log.</summary>
			/// <param name="Before">Return entries before this date (set 'null' to ignore).</param>
			/// <param name="Count">Number of entries to return.</param>
			public Task<System.Collections.Generic.IEnumerable<ModuleShared.IAuditLogEntry>> GetAuditLogEntries(System.Nullable<System.DateTime> Before, int Count) {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<ModuleShared.IAuditLogEntry>>("Core", "GetAuditLogEntries", new{Before, Count});
			}

			/// <summary>Get config setting tree specification.</summary>
			/// <remarks>List of categories for each module - not the values for those settings.</remarks>
			public Task<System.Collections.Generic.Dictionary<string, System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject>>> GetSettingsSpec() {
				return remote.GetResponse<System.Collections.Generic.Dictionary<string, System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject>>>("Core", "GetSettingsSpec", new{});
			}

			/// <summary>Clear cache for a refreshable setting.</summary>
			public Task<ActionResult> RefreshSettingValueList(string Node) {
				return remote.GetResponse<ActionResult>("Core", "RefreshSettingValueList", new{Node});
			}

			/// <summary>Purge all settings cache records from the database.</summary>
			public Task RefreshSettingsSourceCache() {
				return remote.GetResponse<string>("Core", "RefreshSettingsSourceCache", new{});
			}

			/// <summary>Get the values for a setting.</summary>
			/// <param name="SettingNode">The string identifying the setting to return the value(s) for.</param>
			/// <param name="WithRefresh">Indicate whether to fetch a new value list.</param>
			/// <returns>Key = value pairs for the query.</returns>
			public Task<System.Collections.Generic.Dictionary<string, string>> GetSettingValues(string SettingNode, bool WithRefresh) {
				return remote.GetResponse<System.Collections.Generic.Dictionary<string, string>>("Core", "GetSettingValues", new{SettingNode, WithRefresh});
			}

			/// <summary>Get a tree of settings necessary to provision a new instance of the module with default values if applicable.</summary>
			/// <returns>A list governing all settings relevant for provisioning new instances of this module.</returns>
			public Task<System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>> GetProvisionSpec() {
				return remote.GetResponse<System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>>("Core", "GetProvisionSpec", new{});
			}

			/// <summary>Read app configuration records.</summary>
			/// <param name="node">Node to query (for_example 'HotConfig.MaxUsers')</param>
			/// <returns>Value from the current running configuration that corresponds to the given node name.</returns>
			public async Task<Newtonsoft.Json.Linq.JToken> GetConfig(string node) {
				return await remote.GetResponseDynamic("Core", "GetConfig", new{node});
			}

			/// <summary>Get app configuration settings for multiple nodes.</summary>
			/// <returns>A JSON object containing values for requested configuration settings</returns>
			public Task<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject>> GetConfigs(string[] nodes) {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject>>("Core", "GetConfigs", new{nodes});
			}

			/// <summary>Bulk-update configuration records as an atomic operation, setting multiple Nodes at a Time from one function call.</summary>
			/// <param name="data">
			/// A dictionary containing [Key] = Nodename, [Value] = new value.
			/// </param>
			/// <returns>True on success, false on failure.</returns>
			public Task<bool> SetConfigs(System.Collections.Generic.Dictionary<string, string> data) {
				return remote.GetResponse<bool>("Core", "SetConfigs", new{data});
			}

			/// <summary>Update a configuration record.</summary>
			/// <param name="node">Configuration node name.</param>
			/// <param name="value"><b>(string)</b> New value for the specified node.</param>
			public Task<ActionResult> SetConfig(string node, string value) {
				return remote.GetResponse<ActionResult>("Core", "SetConfig", new{node, value});
			}

			public Task<System.Collections.Generic.IEnumerable<AuthRoleSummary>> GetRoleData() {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<AuthRoleSummary>>("Core", "GetRoleData", new{});
			}

			public Task<AuthRoleSummary> GetRole(System.Guid RoleId) {
				return remote.GetResponse<AuthRoleSummary>("Core", "GetRole", new{RoleId});
			}

			public Task<string> CreateRole(string Name) {
				return remote.GetResponse<string>("Core", "CreateRole", new{Name});
			}

			public Task<ActionResult> DeleteRole(System.Guid RoleId) {
				return remote.GetResponse<ActionResult>("Core", "DeleteRole", new{RoleId});
			}

			public Task RenameRole(System.Guid RoleId, string NewName) {
				return remote.GetResponse<string>("Core", "RenameRole", new{RoleId, NewName});
			}

			public Task SetAMPRolePermission(System.Guid RoleId, string PermissionNode, System.Nullable<bool> Enabled) {
				return remote.GetResponse<string>("Core", "SetAMPRolePermission", new{RoleId, PermissionNode, Enabled});
			}

			public Task<System.Collections.Generic.IEnumerable<string>> GetAMPRolePermissions(System.Guid RoleId) {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<string>>("Core", "GetAMPRolePermissions", new{RoleId});
			}

			/// <summary>
			/// Get info for all triggers.
			/// </summary>
			public Task<Newtonsoft.Json.Linq.JObject> GetScheduleData() {
				return remote.GetResponse<Newtonsoft.Json.Linq.JObject>("Core", "GetScheduleData", new{});
			}

			/// <summary>
			/// Add an event based trigger
			/// </summary>
			/// <param name="EventID">ID of the event to trigger on</param>
			public Task<bool> AddEventTrigger(string EventID) {
				return remote.GetResponse<bool>("Core", "AddEventTrigger", new{EventID});
			}

			/// <summary>
			/// Add an interval based trigger
			/// </summary>
			/// <remarks>An array with multiple values for an argument will be an OR.</remarks>
			/// <param name="months">List of months the trigger is valid on or [-1] for every month</param>
			/// <param name="days">List of days the trigger is valid on or [-1] for every day</param>
			/// <param name="hours">List of hours the trigger is valid on or [-1] for every hour</param>
			/// <param name="minutes">List of minutes the trigger is valid on or [-1] for every minute</param>
			/// <param name="description">Description of the trigger</param>
			public Task<bool> AddIntervalTrigger(int[] months, int[] days, int[] hours, int[] minutes, string description) {
				return remote.GetResponse<bool>("Core", "AddIntervalTrigger", new{months, days, hours, minutes, description});
			}

			/// <summary>
			/// Add a task to a trigger
			/// </summary>
			/// <param name="TriggerID">ID of the trigger to add</param>
			/// <param name="MethodID">ID of the method to call</param>
			/// <param name="ParameterMapping">JSON object (mapped to a dictionary) that maps each argument to a value, ex: { "applicationid": "{eventvalue}" }</param>
			public Task<bool> AddTask(System.Guid TriggerID, string MethodID, System.Collections.Generic.Dictionary<string, string> ParameterMapping) {
				return remote.GetResponse<bool>("Core", "AddTask", new{TriggerID, MethodID, ParameterMapping});
			}

			/// <summary>
			/// Edit a task on a trigger.
			/// </summary>
			/// <param name="TriggerID">ID of the trigger to modify</param>
			/// <param name="TaskID">ID of the task to modify</param>
			/// <param name="ParameterMapping">JSON object (mapped to a dictionary) that maps each argument to a value, ex: { "applicationid": "{eventvalue}" }</param>
			public Task<bool> EditTask(System.Guid TriggerID, System.Guid TaskID, System.Collections.Generic.Dictionary<string, string> ParameterMapping) {
				return remote.GetResponse<bool>("Core", "EditTask", new{TriggerID, TaskID, ParameterMapping});
			}

			/// <summary>
			/// Delete a task from a trigger
			/// </summary>
			/// <param name="TriggerID">ID of the trigger to modify</param>
			/// <param name="TaskID">ID of the task to delete</param>
			public Task<bool> DeleteTask(System.Guid TriggerID, System.Guid TaskID) {
				return remote.GetResponse<bool>("Core", "DeleteTask", new{TriggerID, TaskID});
			}

			/// <summary>
			/// Delete a trigger
			/// </summary>
			/// <param name="TriggerID">ID of the trigger to delete</param>
			public Task<bool> DeleteTrigger(System.Guid TriggerID) {
				return remote.GetResponse<bool>("Core", "DeleteTrigger", new{TriggerID});
			}

			/// <summary>Get array of currently logged in users (with column data).</summary>
			public Task<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject>> GetActiveAMPSessions() {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject>>("Core", "GetActiveAMPSessions", new{});
			}

			/// <summary>Get list of all users with summary data.</summary>
			public Task<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject>> GetAMPUsersSummary() {
				return remote.GetResponse<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject>>("Core", "GetAMPUsersSummary", new{});
			}

			/// <summary>Get data about a specific user.</summary>
			public Task<UserInfo> GetAMPUserInfo(string Username) {
				return remote.GetResponse<UserInfo>("Core", "GetAMPUserInfo", new{Username});
			}

			public Task<ActionResult> SetAMPUserRoleMembership(System.Guid UserId, System.Guid RoleId, bool IsMember) {
				return remote.GetResponse<ActionResult>("Core", "SetAMPUserRoleMembership", new{UserId, RoleId, IsMember});
			}

			/// <summary>Retrieves all of the permissions and their attributes.</summary>
			public Task<System.Collections.Generic.IList<ModuleShared.IPermissionsTreeNode>> GetPermissionsSpec() {
				return remote.GetResponse<System.Collections.Generic.IList<ModuleShared.IPermissionsTreeNode>>("Core", "GetPermissionsSpec", new{});
			}

			/// <summary>Create a new user account with a default state.</summary>
			public Task<ActionResult> CreateUser(string Username) {
				return remote.GetResponse<ActionResult>("Core", "CreateUser", new{Username});
			}

			/// <summary>Delete an existing user account.</summary>
			public Task<ActionResult> DeleteUser(string Username) {
				return remote.GetResponse<ActionResult>("Core", "DeleteUser", new{Username});
			}

			public Task<ActionResult> UpdateUserInfo(string Username, bool Disabled, bool PasswordExpires, bool CannotChangePassword, bool MustChangePassword, string EmailAddress) {
				return remote.GetResponse<ActionResult>("Core", "UpdateUserInfo", new{Username, Disabled, PasswordExpires, CannotChangePassword, MustChangePassword, EmailAddress});
			}

			public Task<ActionResult> UpdateAccountInfo(string EmailAddress, string TwoFactorPIN) {
				return remote.GetResponse<ActionResult>("Core", "UpdateAccountInfo", new{EmailAddress, TwoFactorPIN});
			}

			public Task<ActionResult<string>> EnableTwoFactor(string Username, string Password) {
				return remote.GetResponse<ActionResult<string>>("Core", "EnableTwoFactor", new{Username, Password});
			}

			public Task<ActionResult> ConfirmTwoFactorSetup(string Username, string TwoFactorCode) {
				return remote.GetResponse<ActionResult>("Core", "ConfirmTwoFactorSetup", new{Username, TwoFactorCode});
			}

			/// <summary>
			/// Disable two factor authentication for a user account.
			/// </summary>
			/// <returns>ActionResult indicating result of operation.</returns>
			public Task<ActionResult> DisableTwoFactor(string Password, string TwoFactorCode) {
				return remote.GetResponse<ActionResult>("Core", "DisableTwoFactor", new{Password, TwoFactorCode});
			}

			/// <summary>Change a user's password (if current user has authority over target user or Full Control and no username specified.)</summary>
			/// <param name="NewPassword">The new password for the user.</param>
			public Task<ActionResult> ResetUserPassword(string Username, string NewPassword) {
				return remote.GetResponse<ActionResult>("Core", "ResetUserPassword", new{Username, NewPassword});
			}

			public Task<ActionResult> ChangeUserPassword(string Username, string OldPassword, string NewPassword, string TwoFactorPIN) {
				return remote.GetResponse<ActionResult>("Core", "ChangeUserPassword", new{Username, OldPassword, NewPassword, TwoFactorPIN});
			}

			/// <summary>
			/// Get updates since the last call to this method.
			/// </summary>
			public async Task<Newtonsoft.Json.Linq.JToken> GetUpdates() {
				return await remote.GetResponseDynamic("Core", "GetUpdates", new{});
			}

			public Task<System.Guid> GetNewGuid() {
				return remote.GetResponse<System.Guid>("Core", "GetNewGuid", new{});
			}

			/// <summary>Get list of active users.</summary>
			/// <returns>JSON object of UID's indexing username.</returns>
			public Task<System.Collections.Generic.Dictionary<string, string>> GetUserList() {
				return remote.GetResponse<System.Collections.Generic.Dictionary<string, string>>("Core", "GetUserList", new{});
			}

			/// <param name="PermissionNode">Permission node to query</param>
			public Task<bool> CurrentSessionHasPermission(string PermissionNode) {
				return remote.GetResponse<bool>("Core", "CurrentSessionHasPermission", new{PermissionNode});
			}

			/// <summary>
			/// Return information for current and recently completed tasks.
			/// </summary>
			public async Task<Newtonsoft.Json.Linq.JToken> GetStatus() {
				return await remote.GetResponseDynamic("Core", "GetStatus", new{});
			}

			/// <summary>
			/// Cancel a background task
			/// </summary>
			/// <param name="TaskId">ID of the task to cancel</param>
			public Task<ActionResult> CancelTask(System.Guid TaskId) {
				return remote.GetResponse<ActionResult>("Core", "CancelTask", new{TaskId});
			}

			/// <summary>
			/// Dismiss a completed background task
			/// </summary>
			/// <param name="TaskId">ID of the task to dismiss</param>
			public Task<ActionResult> DismissTask(System.Guid TaskId) {
				return remote.GetResponse<ActionResult>("Core", "DismissTask", new{TaskId});
			}

			public async Task<Newtonsoft.Json.Linq.JToken> GetUserInfo(string UID) {
				return await remote.GetResponseDynamic("Core", "GetUserInfo", new{UID});
			}

			/// <summary>Starts the GameServer if it is not running.</summary>
			public Task<ActionResult> Start() {
				return remote.GetResponse<ActionResult>("Core", "Start", new{});
			}

			public Task Suspend() {
				return remote.GetResponse<string>("Core", "Suspend", new{});
			}

			public Task Resume() {
				return remote.GetResponse<string>("Core", "Resume", new{});
			}

			/// <summary>Stops the GameServer if it is running.</summary>
			public Task Stop() {
				return remote.GetResponse<string>("Core", "Stop", new{});
			}

			/// <summary>Restarts the GameServer. This is the same as stopping and then starting again.</summary>
			public Task<ActionResult> Restart() {
				return remote.GetResponse<ActionResult>("Core", "Restart", new{});
			}

			/// <summary>Forcibly and immediately terminates the server process.</summary>
			/// <remarks>May be used to cancel shutdown if server is hanging.</remarks>
			public Task Kill() {
				return remote.GetResponse<string>("Core", "Kill", new{});
			}

			public Task<ActionResult> Sleep() {
				return remote.GetResponse<ActionResult>("Core", "Sleep", new{});
			}

			/// <summary>Updates the GameServer application.</summary>
			public Task<ActionResult> UpdateApplication() {
				return remote.GetResponse<ActionResult>("Core", "UpdateApplication", new{});
			}

			/// <summary>Acknowledge the running Core's update.</summary>
			public Task AcknowledgeAMPUpdate() {
				return remote.GetResponse<string>("Core", "AcknowledgeAMPUpdate", new{});
			}

			/// <summary>Retrieves module data</summary>
			public Task<Newtonsoft.Json.Linq.JObject> GetModuleInfo() {
				return remote.GetResponse<Newtonsoft.Json.Linq.JObject>("Core", "GetModuleInfo", new{});
			}

			/// <summary>A tree structure of the available methods, parameters.</summary>
			public async Task<Newtonsoft.Json.Linq.JToken> GetAPISpec() {
				return await remote.GetResponseDynamic("Core", "GetAPISpec", new{});
			}

			/// <summary>A list of methods that are allowed on AMP outside of the API path (0 argument only functions).</summary>
			public async Task<Newtonsoft.Json.Linq.JToken> GetUserActionsSpec() {
				return await remote.GetResponseDynamic("Core", "GetUserActionsSpec", new{});
			}

			public async Task<Newtonsoft.Json.Linq.JToken> Login(string username, string password, string token, bool rememberMe) {
				return await remote.GetResponseDynamic("Core", "Login", new{username, password, token, rememberMe});
			}

			public Task<string> GetRemoteLoginToken(string Description, bool IsTemporary) {
				return remote.GetResponse<string>("Core", "GetRemoteLoginToken", new{Description, IsTemporary});
			}

			/// <summary>Send message to game server console (if applicable)</summary>
			public Task SendConsoleMessage(string message) {
				return remote.GetResponse<string>("Core", "SendConsoleMessage", new{message});
			}

			/// <summary>Initiates or suggests to BRIVIVIAWinService to update AMP</summary>
			public Task UpdateAMPInstance() {
				return remote.GetResponse<string>("Core", "UpdateAMPInstance", new{});
			}

			/// <summary>Retrieves information about an update if available</summary>
			public Task<Newtonsoft.Json.Linq.JObject> GetUpdateInfo() {
				return remote.GetResponse<Newtonsoft.Json.Linq.JObject>("Core", "GetUpdateInfo", new{});
			}

			public Task Logout() {
				return remote.GetResponse<string>("Core", "Logout", new{});
			}

			/// <summary>Initiates or suggests to BRIVIVIAWinService to restart AMP (if applicable) - API will stop working until AMP has restarted and user is re-authenticated.</summary>
			public Task RestartAMP() {
				return remote.GetResponse<string>("Core", "RestartAMP", new{});
			}

			/// <summary>Retrieves Diagnostics Information</summary>
			public Task<System.Collections.Generic.Dictionary<string, string>> GetDiagnosticsInfo() {
				return remote.GetResponse<System.Collections.Generic.Dictionary<string, string>>("Core", "GetDiagnosticsInfo", new{});
			}

			public Task CreateTestTask() {
				return remote.GetResponse<string>("Core", "CreateTestTask", new{});
			}

			public Task<string> AsyncTest() {
				return remote.GetResponse<string>("Core", "AsyncTest", new{});
			}

		}
		public class API_FileManagerPlugin {
			RemoteInstance remote;
			internal API_FileManagerPlugin(RemoteInstance remote) { this.remote = remote; }

			/// <summary>Toggle exclusion of file or directory from being listed or accessed.</summary>
			/// <param name="Path">Relative path to the file or directory to mutate.</param>
			/// <param name="AsDirectory">Whether this location should be handled as a directory.</param>
			public Task<ActionResult> ChangeExclusion(string Path, bool AsDirectory, bool Exclude) {
				return remote.GetResponse<ActionResult>("FileManagerPlugin", "ChangeExclusion", new{Path, AsDirectory, Exclude});
			}

			public Task<ActionResult> CreateArchive(string PathToArchive) {
				return remote.GetResponse<ActionResult>("FileManagerPlugin", "CreateArchive", new{PathToArchive});
			}

			public Task<ActionResult> ExtractArchive(string ArchivePath, string DestinationPath) {
				return remote.GetResponse<ActionResult>("FileManagerPlugin", "ExtractArchive", new{ArchivePath, DestinationPath});
			}

		}
	}
}
