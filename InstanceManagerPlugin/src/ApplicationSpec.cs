/*
 * Describes an application that can be deployed as an instance, plus a reduced copy for listings
 * and a per-instance running flag. ApplicationSpecSummary.FromSpec builds the reduced copy field
 * by field. It leaves out ModuleName, Settings and FileHash, and, when given a ServiceAppSpec,
 * also its service settings, port requirements and container name.
 */
namespace InstanceManagerPlugin
{
	using Newtonsoft.Json;
	using ModuleShared;
	using System;
	using System.Collections.Generic;
    using System.Collections;
	
	public class ApplicationSpec
	{
		public Guid Id { get; set;}
		public string FriendlyName { get; set; }
		public string Description { get; set; }

		public string ModuleName { get; set; }

		/// <summary>
		/// Starts as an empty dictionary, so a spec built without settings can be read without a
		/// null check unless a caller assigns null.
		/// </summary>
		public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

		public SupportedOS SupportedPlatforms { get; set; }
		public ContainerSupport ContainerSupport { get; set; }
		public string ContainerReason { get; set; }

		public string ExtraSetupStepsURI { get; set; }

		public string DisplayImageSource { get; set; }

		public string Author { get; set; }

		public bool NoCommercialUsage { get; set; }

		internal string Origin { get; set; }

		/// <summary>
		/// Excluded from JSON. Origin above is internal, which Json.NET's default contract resolver
		/// also skips.
		/// </summary>
		[JsonIgnore]
		internal string FileHash { get; set; }

		public string DeprecatedReason { get; set; }

		public bool IsServiceSpec { get; set; }

		/// <summary>
		/// Used where a spec is shown as text; yields null when FriendlyName was never set.
		/// </summary>
		public override string ToString() {
			return this.FriendlyName;
		}
	}

	public class ServiceAppSpec : ApplicationSpec
	{
		public IEnumerable<DynamicSettingSpec> ServiceSettings { get; set; }

		public IEnumerable<PortRequirement> PortRequirements { get; set; }

		public string ContainerName { get; set; }
	}

	public class ApplicationSpecSummary
	{
		public Guid Id { get; set; }
		public string FriendlyName { get; set; }
		public string Description { get; set; }

		public SupportedOS SupportedPlatforms { get; set; }
		public ContainerSupport ContainerSupport { get; set; }
		public string ContainerReason { get; set; }

		public string ExtraSetupStepsURI { get; set; }

		public string DisplayImageSource { get; set; }

		public string Author { get; set; }

		public bool NoCommercialUsage { get; set; }

		internal string Origin { get; set; }

		public string DeprecatedReason { get; set; }

		public bool IsServiceSpec { get; set; }

		public override string ToString() {
			return this.FriendlyName;
		}

		/// <summary>
		/// Throws NullReferenceException when original is null. Strings and enum values are carried
		/// over as they are.
		/// </summary>
		public static ApplicationSpecSummary FromSpec(ApplicationSpec original) => new ApplicationSpecSummary {
			Id = original.Id,
			FriendlyName = original.FriendlyName,
			Description = original.Description,
			SupportedPlatforms = original.SupportedPlatforms,
			ContainerSupport = original.ContainerSupport,
			ContainerReason = original.ContainerReason,
			ExtraSetupStepsURI = original.ExtraSetupStepsURI,
			DisplayImageSource = original.DisplayImageSource,
			Author = original.Author,
			NoCommercialUsage = original.NoCommercialUsage,
			Origin = original.Origin,
			DeprecatedReason = original.DeprecatedReason,
			IsServiceSpec = original.IsServiceSpec
		};

	}

	public class InstanceStatus
	{
		public Guid InstanceID { get; set; }
		public bool Running { get; set; }
	}
}
