/*
 * Event data for an instance that has exited; when no exit code is passed, ExitCode is
 * AMPExitCode.Unknown.
 */
namespace InstanceManagerPlugin
{
	using ModuleShared;
	using System;

	public class InstanceExitedEventArgs : EventArgs
	{
		public AMPInstanceBase Instance { get; private set; }
		public AMPExitCode ExitCode { get; private set; }

		public InstanceExitedEventArgs(
			AMPInstanceBase Instance,
			AMPExitCode ExitCode = AMPExitCode.Unknown
		) {
			this.Instance = Instance;
			this.ExitCode = ExitCode;
		}
	}
}
