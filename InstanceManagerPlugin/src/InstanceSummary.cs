/*
 * Builds and refreshes flat snapshots of instances for listings. CreateFrom makes a new snapshot
 * from an AMPInstanceBase, and the two-argument UpdateFrom rewrites an existing snapshot in place.
 * The list overload pairs instances with existing snapshots by InstanceID, so snapshot objects
 * held elsewhere keep their identity across refreshes. The internal one-argument UpdateFrom
 * refreshes only the fast-changing status fields and reports whether a visible state change
 * happened.
 */
namespace InstanceManagerPlugin
{
	using ModuleShared;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	
	/// <summary>
	/// Name, endpoint text and URI for one application endpoint of an instance.
	/// </summary>
	public class EndpointInfo
	{
		public string DisplayName { get; set; }

		public string Endpoint { get; set; }

		public string Uri { get; set; }
	}

	public class InstanceSummary
	{
		public Guid InstanceID { get; set; }
		
		public Guid TargetID { get; set; }

		public string InstanceName { get; set; }
		
		public string FriendlyName { get; set; }
		
		public string Description { get; set;}
		
		public string Module { get; set; }

		public string ModuleDisplayName { get; set; }

		public Version AMPVersion { get; set;}

		public bool IsHTTPS { get; set;}

		public string IP {get ; set;}

		public int Port { get; set;}
		
		public bool Daemon { get; set;}
		
		public bool DaemonAutostart { get;set;}
		
		public bool ExcludeFromFirewall { get;set;}

		public bool Running { get; set;}

		public ApplicationState AppState { get; set;}

		public List<string> Tags { get; set;}

		public int DiskUsageMB { get; set;}

		public string Group { get; set; }

		public AMPReleaseStreams ReleaseStream { get; set; }

		public ManagementModes ManagementMode { get; set; }

		public bool Suspended { get; set; }

		public bool IsContainerInstance { get; set; }

		public int ContainerMemoryMB { get; set; }

		public int ContainerSwapMB { get; set; }

		public ContainerMemoryPolicy ContainerMemoryPolicy { get; set; }

		public float ContainerCPUs { get; set; }

		public string SpecificDockerImage { get; set; }

		public IDictionary<string, MetricInfo> Metrics { get; set; }

		public IEnumerable<EndpointInfo> ApplicationEndpoints { get; set; }

		public Dictionary<string, string> DeploymentArgs { get; set; }

		public string DisplayImageSource { get; set; }

		/// <summary>
		/// Reads every listed property once. For a LocalAMPInstance, reading ApplicationEndpoints
		/// asks the instance manager for the endpoints. No collection such as Tags, Metrics or
		/// DeploymentArgs is cloned by this method, so the snapshot refers to whatever objects the
		/// instance's getters return.
		/// </summary>
		public static InstanceSummary CreateFrom(AMPInstanceBase BaseInstance) => new InstanceSummary {
			InstanceID = BaseInstance.InstanceID,
			TargetID = BaseInstance.TargetID,
			InstanceName = BaseInstance.InstanceName,
			FriendlyName = BaseInstance.FriendlyName,
			Description = BaseInstance.Description,
			Module = BaseInstance.Module,
			ModuleDisplayName = BaseInstance.ModuleDisplayName,
			AMPVersion = BaseInstance.AMPVersion,
			IsHTTPS = BaseInstance.IsHTTPS,
			IP = BaseInstance.IP,
			Port = BaseInstance.Port,
			Daemon = BaseInstance.Daemon,
			DaemonAutostart = BaseInstance.DaemonAutostart,
			ExcludeFromFirewall = BaseInstance.ExcludeFromFirewall,
			Running = BaseInstance.Running,
			AppState = BaseInstance.AppState,
			Tags = BaseInstance.Tags,
			DiskUsageMB = BaseInstance.DiskUsageMB,
			Group = BaseInstance.Group,
			ReleaseStream = BaseInstance.ReleaseStream,
			ManagementMode = BaseInstance.ManagementMode,
			Suspended = BaseInstance.Suspended,
			IsContainerInstance = BaseInstance.IsContainerInstance,
			ContainerMemoryMB = BaseInstance.ContainerMemoryMB,
			ContainerSwapMB = BaseInstance.ContainerSwapMB,
			ContainerMemoryPolicy = BaseInstance.ContainerMemoryPolicy,
			ContainerCPUs = BaseInstance.ContainerCPUs,
			SpecificDockerImage = BaseInstance.SpecificDockerImage,
			Metrics = BaseInstance.Metrics,
			ApplicationEndpoints = BaseInstance.ApplicationEndpoints,
			DeploymentArgs = BaseInstance.DeploymentArgs,
			DisplayImageSource = BaseInstance.DisplayImageSource
		};

		/// <summary>
		/// Assigns the same fields as CreateFrom onto an existing summary, including InstanceID, so
		/// the caller keeps the same object and anyone holding it sees the new values.
		/// </summary>
		public static void UpdateFrom(AMPInstanceBase BaseInstance, InstanceSummary ExistingInstance) {
			ExistingInstance.InstanceID = BaseInstance.InstanceID;
			ExistingInstance.TargetID = BaseInstance.TargetID;
			ExistingInstance.InstanceName = BaseInstance.InstanceName;
			ExistingInstance.FriendlyName = BaseInstance.FriendlyName;
			ExistingInstance.Description = BaseInstance.Description;
			ExistingInstance.Module = BaseInstance.Module;
			ExistingInstance.ModuleDisplayName = BaseInstance.ModuleDisplayName;
			ExistingInstance.AMPVersion = BaseInstance.AMPVersion;
			ExistingInstance.IsHTTPS = BaseInstance.IsHTTPS;
			ExistingInstance.IP = BaseInstance.IP;
			ExistingInstance.Port = BaseInstance.Port;
			ExistingInstance.Daemon = BaseInstance.Daemon;
			ExistingInstance.DaemonAutostart = BaseInstance.DaemonAutostart;
			ExistingInstance.ExcludeFromFirewall = BaseInstance.ExcludeFromFirewall;
			ExistingInstance.Running = BaseInstance.Running;
			ExistingInstance.AppState = BaseInstance.AppState;
			ExistingInstance.Tags = BaseInstance.Tags;
			ExistingInstance.DiskUsageMB = BaseInstance.DiskUsageMB;
			ExistingInstance.Group = BaseInstance.Group;
			ExistingInstance.ReleaseStream = BaseInstance.ReleaseStream;
			ExistingInstance.ManagementMode = BaseInstance.ManagementMode;
			ExistingInstance.Suspended = BaseInstance.Suspended;
			ExistingInstance.IsContainerInstance = BaseInstance.IsContainerInstance;
			ExistingInstance.ContainerMemoryMB = BaseInstance.ContainerMemoryMB;
			ExistingInstance.ContainerSwapMB = BaseInstance.ContainerSwapMB;
			ExistingInstance.ContainerMemoryPolicy = BaseInstance.ContainerMemoryPolicy;
			ExistingInstance.ContainerCPUs = BaseInstance.ContainerCPUs;
			ExistingInstance.SpecificDockerImage = BaseInstance.SpecificDockerImage;
			ExistingInstance.Metrics = BaseInstance.Metrics;
			ExistingInstance.ApplicationEndpoints = BaseInstance.ApplicationEndpoints;
			ExistingInstance.DeploymentArgs = BaseInstance.DeploymentArgs;
			ExistingInstance.DisplayImageSource = BaseInstance.DisplayImageSource;
		}

		/// <summary>
		/// Returns summaries in Source order. Each instance reuses the first Destination summary
		/// with the same InstanceID, updated in place, or gets a new one. Destination entries that
		/// match no instance are left out of the result; for example, Source {A, B} and Destination
		/// {B, C} give [new A, updated B]. Destination is searched once per instance, so a lazy
		/// sequence is enumerated repeatedly, and two Source instances sharing one ID add the same
		/// summary twice.
		/// </summary>
		public static IEnumerable<InstanceSummary> UpdateFrom(IEnumerable<AMPInstanceBase> Source, IEnumerable<InstanceSummary> Destination) {
			List<InstanceSummary> result = new List<InstanceSummary>();
			
			foreach (AMPInstanceBase baseInstance in Source) {
				InstanceSummary existingSummary = Destination.FirstOrDefault(summary => summary.InstanceID == baseInstance.InstanceID);
				
				if (existingSummary != null) {
					// Update existingSummary
					UpdateFrom(baseInstance, existingSummary);
					result.Add(existingSummary);
				}
				else {
					// Create a new InstanceSummary
					result.Add(CreateFrom(baseInstance));
				}
			}
			
			return result;
		}

		public override string ToString() {
			// Formats as InstanceName, a spaced hyphen, then InstanceID.
			return string.Format("{0} - {1}", InstanceName, InstanceID);
		}

		/// <summary>
		/// Refreshes only Metrics, AppState, AMPVersion and Running. It returns true when Running,
		/// AppState or AMPVersion differ from the previous values; a change in Metrics alone
		/// returns false. Version's != operator compares by value and handles null on either side,
		/// so two nulls count as unchanged.
		/// </summary>
		internal bool UpdateFrom(AMPInstanceBase inst) {
			bool runningOrAppStateChanged = this.Running != inst.Running || this.AppState != inst.AppState || this.AMPVersion != inst.AMPVersion;
			
			this.Metrics = inst.Metrics;
			this.AppState = inst.AppState;
			this.AMPVersion = inst.AMPVersion;
			this.Running = inst.Running;
			
			return runningOrAppStateChanged;
		}
	}

	public class InstanceUpdateEventArgs : EventArgs
	{
		public Guid InstanceId { get; private set;}
	}
}
