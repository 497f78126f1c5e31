/*
 * Represents an instance run by a LocalInstanceManager on this machine. Daemon, save and endpoint
 * operations are forwarded to that manager through ReferenceInstanceManager, which must be set
 * before InstallDaemon, UninstallDaemon or ApplicationEndpoints are used.
 */
namespace InstanceManagerPlugin
{
	using AutoMapper.Configuration.Annotations;
	using Newtonsoft.Json;
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Collections.Generic;
	using ModuleShared;

	public class LocalAMPInstance : AMPInstanceBase, INotifyPropertyChanged
	{
		public bool IsSharedInstance { get; set; }
		public bool IsDaemonUserManaged { get; set; }
		public bool HasOverlayApplied { get; set; }
		public string OverlayURL { get; set; }

		/// <summary>
		/// Ignored for both JSON and AutoMapper, so this runtime flag is neither saved nor set by a
		/// mapping; the same holds for ForceUpdates.
		/// </summary>
		[JsonIgnore]
		[Ignore]
		public Boolean Busy { get; set; }

		[JsonIgnore]
		[Ignore]
		public Boolean ForceUpdates { get; set; }

		[JsonIgnore]
		internal LocalInstanceManager ReferenceInstanceManager { get; set; }

		public override void InstallDaemon()
		{
			this.ReferenceInstanceManager.InstallDaemon(this, false);
		}

		/// <summary>
		/// Calls the same manager method as InstallDaemon, differing only in passing true as its
		/// second argument.
		/// </summary>
		public override void UninstallDaemon()
		{
			this.ReferenceInstanceManager.InstallDaemon(this, true);
		}

		/// <summary>
		/// Only raises change notifications so bound views re-read these three properties; no
		/// values are reloaded here.
		/// </summary>
		public override void Refresh()
		{
			FirePropertyChanged("Daemon");
			FirePropertyChanged("Running");
			FirePropertyChanged("AMPVersion");
		}

		public override void SaveChanges()
		{
			// Does nothing when no manager is attached.
			ReferenceInstanceManager?.SaveLocalInstances();
		}

		[JsonIgnore]
		public Process KnownProcess { get; set; }

		[JsonIgnore]
		public override IInstanceManager SourceInstanceManager
		{
			get { return ReferenceInstanceManager; }
		}

		/// <summary>
		/// Accesses the Path property of this instance, but resolves any symbolic links (e.g. /adsl -> /home/adsl).
		/// This means Symlinks are resolved on the Linux platform only, and Windows just returns the path normally.
		/// </summary>
		[JsonIgnore]
		public string ResolvedPath {
			get {
				// A null manager makes the switch value null, which falls to the default branch
				// and returns Path unchanged.
				switch (this.ReferenceInstanceManager?.Platform.OS) {
					case SupportedOS.Linux:
						return NativeMethods.ResolveSymbolicLinks(this.Path);
					default:
						return this.Path;
				}
			}
		}

		[JsonIgnore]
		public override IEnumerable<InstanceManagerPlugin.EndpointInfo> ApplicationEndpoints {
			get {
				// Each read asks the manager for this instance's endpoints through UnwrapTask;
				// writes always throw.
				return this.SourceInstanceManager.GetApplicationEndpoints(this.InstanceID).UnwrapTask();
			}
			set {
				throw new Exception("Local instances cannot have their ApplicationEndpoints set this way.");
			}
		}
	}
}
