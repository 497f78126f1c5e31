/*
 * Records a port or port range claimed by an instance. Two usages count as equal when PortNumber
 * and Protocol match, ignoring Range, address and owner. GetHashCode uses the same two fields, so
 * usages work as keys in sets and dictionaries.
 */
namespace InstanceManagerPlugin
{
	using Newtonsoft.Json;
	using ModuleShared;
	using System;
	using System.Net;
	using System.Net.Sockets;

	public sealed class PortUsage : IEquatable<PortUsage>, ICloneable
	{
		public int PortNumber { get; set; }
		
		public PortProtocol Protocol { get; set; }
		
		[JsonIgnore]
		public AMPInstanceBase ByInstance { get; set; }

		public string ProvisionNodeName { get; set; }

		public bool Verified { get; set; }

		public string Description { get; set; }

		public int Range { get; set; }
		
		[JsonIgnore]
		public IPAddress AssociatedAddress { get; set; }

		public bool IsUserDefined { get; set; }

		public override bool Equals(object obj) {
			PortUsage other = obj as PortUsage;
			
			if (other is null)
			{
				return false;
			}

			return this.Equals(other);
		}

		public bool Equals(PortUsage other) {
			return (
				!(other is null)
				&& PortNumber == other.PortNumber
				&& Protocol == other.Protocol
			);
		}

		public override int GetHashCode()
		{
			// The arithmetic wraps in the default unchecked context rather than throwing on
			// overflow.
			int hashCode = 13120288;
			hashCode = hashCode * -1521134295 + PortNumber.GetHashCode();
			hashCode = hashCode * -1521134295 + Protocol.GetHashCode();
			return hashCode;
		}

		public static bool operator ==(PortUsage left, PortUsage right)
		{
			// Two nulls are equal; a null left side against a non-null right is not.
			if (left is null)
			{
				return right is null;
			}
			return left.Equals(right);
		}

		public static bool operator !=(PortUsage left, PortUsage right)
		{
			return !(left == right);
		}

		public override string ToString() {
			// A range shows its first and last port: PortNumber 27015 with Range 3 prints
			// 27015-27017 followed by the protocol, while Range 0 or 1 prints the single port.
			return string.Format(
				"{0} {1}",
				this.Range > 1
					? string.Format("{0}-{1}", this.PortNumber, this.PortNumber + this.Range - 1)
					: this.PortNumber.ToString(),
				this.Protocol
			);
		}

		/// <summary>
		/// Shallow copy: ByInstance and AssociatedAddress refer to the same objects as the source.
		/// </summary>
		public PortUsage Clone() {
			return new PortUsage
			{
				PortNumber = this.PortNumber,
				Protocol = this.Protocol,
				ByInstance = this.ByInstance,
				ProvisionNodeName = this.ProvisionNodeName,
				Verified = this.Verified,
				Description = this.Description,
				Range = this.Range,
				AssociatedAddress = this.AssociatedAddress,
				IsUserDefined = this.IsUserDefined
			};
		}

		object ICloneable.Clone() {
			return this.Clone();
		}

		/// <summary>
		/// Ports required by an application spec are marked verified, not user-defined, and bound
		/// to any address. ProvisionNodeName joins a fixed prefix with the requirement's Ref.
		/// </summary>
		public static PortUsage FromPortRequirement(PortRequirement requirement, AMPInstanceBase instance = null) {
			return new PortUsage {
				PortNumber = requirement.Port,
				Description = requirement.Name,
				Range = requirement.Range,
				Protocol = requirement.Protocol,
				IsUserDefined = false,
				Verified = true,
				ProvisionNodeName = "GenericModule.App.Ports.$" + requirement.Ref,
				AssociatedAddress = IPAddress.Any,
				ByInstance = instance
			};
		}

		public PortSummary ToSummary() {
			return new PortSummary {
				Port = PortNumber,
				Protocol = Protocol,
				Name = Description
			};
		}
	}
}
