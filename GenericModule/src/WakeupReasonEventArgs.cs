/*
 * Event data for UniversalSleep.Wakeup, carrying which wakeup mode fired; the reason is fixed at
 * construction.
 */
using System;

namespace GenericModule
{
	public class WakeupReasonEventArgs : EventArgs
	{
		public GenericModuleConfig.SleepWakeupModes WakeReason { get; private set; }

		public WakeupReasonEventArgs(GenericModuleConfig.SleepWakeupModes Reason)
		{
			WakeReason = Reason;
		}
	}
}
