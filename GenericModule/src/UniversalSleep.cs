/*
 * Listens on a query port, a UDP port or both, and raises Wakeup tagged with the mode that fired
 * when the configured traffic arrives. The expected order is to construct it, then call
 * ServerStarted once the server answers queries so its info can be cached on the query listener.
 * After that, Sleep starts the listeners and Stop shuts them down. IsAvailable gates Sleep, and
 * IsActive tracks whether the listeners were started.
 */
using ModuleShared;
using System;
using System.Net;
using System.Threading.Tasks;
using static GenericModule.GenericModuleConfig;

namespace GenericModule
{
	public class UniversalSleep
	{
		private readonly IPAddress host;
		private readonly int queryPort;
		private readonly int udpPort;
		private readonly SleepWakeupModes wakeupMode;

		private readonly steamcmdplugin.SteamQueryServer steamServer;
		private readonly steamcmdplugin.UdpPacketWaiter udpServer;

		public UniversalSleep(IPAddress Host, int QueryPort, int UdpPort, SleepWakeupModes WakeupMode, ILogger log)
		{
			host = Host;
			queryPort = QueryPort;
			udpPort = UdpPort;
			wakeupMode = WakeupMode;

			// A query port of zero or less means no query listener, so steamServer stays null and
			// later calls skip it.
			if (QueryPort > 0)
			{
				steamServer = new steamcmdplugin.SteamQueryServer(Host, QueryPort, log);
				// Only one query wakeup handler is attached: the raw-packet mode wins when both
				// flags are set.
				if (wakeupMode.HasFlag(SleepWakeupModes.OnSteamQueryUDPPacket))
				{
					steamServer.PacketReceived += Server_SteamQueryPacketReceived;
				}
				else if (wakeupMode.HasFlag(SleepWakeupModes.OnSteamQuery))
				{
					steamServer.ServerQueryReceived += Server_ServerQueryReceived;
				}
			}

			if (UdpPort > 0)
			{
				udpServer = new steamcmdplugin.UdpPacketWaiter(Host, UdpPort, log);
				if (wakeupMode.HasFlag(SleepWakeupModes.OnUDPPacket))
				{
					udpServer.UDPPacketReceived += UdpServer_UDPPacketReceived;
				}
				// With no query port, or when the wakeup mode is exactly OnUDPPacket, Sleep is
				// allowed at once without waiting for ServerStarted.
				if (QueryPort == 0 || WakeupMode == SleepWakeupModes.OnUDPPacket)
				{
					IsAvailable = true;
				}
			}
		}

		public event EventHandler<WakeupReasonEventArgs> Wakeup;
		public event EventHandler<EventArgs> SleepReady;

		public bool IsActive { get; private set; }
		public bool IsAvailable { get; private set; }

		private void UdpServer_UDPPacketReceived(object sender, EventArgs e)
		{
			Wakeup?.Invoke(this, new WakeupReasonEventArgs(SleepWakeupModes.OnUDPPacket));
		}

		private void Server_ServerQueryReceived(object sender, EventArgs e)
		{
			Wakeup?.Invoke(this, new WakeupReasonEventArgs(SleepWakeupModes.OnSteamQuery));
		}

		private void Server_SteamQueryPacketReceived(object sender, EventArgs e)
		{
			Wakeup?.Invoke(this, new WakeupReasonEventArgs(SleepWakeupModes.OnSteamQueryUDPPacket));
		}

		public async Task ServerStarted()
		{
			if (steamServer != null)
			{
				// A wildcard bind address cannot be queried directly, so Any or IPv6Any falls back
				// to IPv4 loopback.
				var resp = await steamcmdplugin.SteamQueryClient.GetServerInfo(host.Equals(IPAddress.Any) || host.Equals(IPAddress.IPv6Any) ? IPAddress.Loopback : host, queryPort);
				// A null reply leaves IsAvailable unchanged and SleepReady unraised, so Sleep
				// keeps failing unless the constructor already made it available.
				if (resp != null)
				{
					steamServer.responsedata = resp;
					IsAvailable = true;
					SleepReady?.Invoke(this, EventArgs.Empty);
				}
			}
			else
			{
				IsAvailable = true;
				SleepReady?.Invoke(this, EventArgs.Empty);
			}
		}

		public ActionResult Sleep()
		{
			if (IsActive)
			{
				return ActionResult.FailureReason("Sleep is already running.");
			}
			if (!IsAvailable)
			{
				return ActionResult.FailureReason("Sleep is not available (failed to query server data)");
			}

			// A missing listener counts as success; both Init calls run even if the first fails,
			// and IsActive is true only when both succeed.
			bool qResult = steamServer?.Init() ?? true;
			bool uResult = udpServer?.Init() ?? true;

			IsActive = qResult && uResult;
			return ActionResult.FromBool(IsActive);
		}

		/// <summary>
		/// Callable whether or not Sleep succeeded; null listeners are skipped.
		/// </summary>
		public void Stop()
		{
			steamServer?.Shutdown();
			udpServer?.Shutdown();

			IsActive = false;
		}
	}
}
