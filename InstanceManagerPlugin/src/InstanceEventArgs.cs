/*
 * Event data that carries a single instance, set once at construction.
 */
using System;

namespace InstanceManagerPlugin
{
	public class InstanceEventArgs : EventArgs
	{
		public AMPInstanceBase Instance { get; private set; }

		public InstanceEventArgs(
			AMPInstanceBase Instance
		) {
			this.Instance = Instance;
		}
	}
}
