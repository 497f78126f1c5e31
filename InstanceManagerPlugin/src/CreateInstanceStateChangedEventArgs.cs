/*
 * Event data for a step in instance creation, carrying the stage left, the stage entered and the
 * instance being created; all three are fixed at construction.
 */
using System;

namespace InstanceManagerPlugin
{
	public class CreateInstanceStateChangedEventArgs : EventArgs
	{
		public CreateInstanceStage PrevStage { get; private set; }
		public CreateInstanceStage NextStage { get; private set; }
		public AMPInstanceBase CreatedInstance { get; private set; }

		public CreateInstanceStateChangedEventArgs(
			CreateInstanceStage PrevStage,
			CreateInstanceStage NextStage,
			AMPInstanceBase CreatedInstance
		) {
			this.PrevStage = PrevStage;
			this.NextStage = NextStage;
			this.CreatedInstance = CreatedInstance;
		}
	}
}
