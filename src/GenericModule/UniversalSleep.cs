/*
 * Stands in for a sleeping game server by listening on its Steam query port, a plain UDP port, or
 * both, and raising Wakeup with the reason when traffic arrives. The constructor creates only the
 * listeners whose port is positive and subscribes to the events the wakeup flags select.
 * ServerStarted must run while the real server is up, so its query reply can be cached and served
 * later. Sleep then starts the listeners, and Stop shuts them down.
 */
using ModuleShared;
using System;
using System.Net;
using System.Runtime;
using static ModuleShared.DebugTools;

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
	public class UniversalSleep
	{
		private readonly IPAddress host;
		private readonly int queryPort;
		private readonly int udpPort;
		private readonly GenericModuleConfig.SleepWakeupModes wakeupMode;

		public event EventHandler<WakeupReasonEventArgs> Wakeup;
		public event EventHandler<EventArgs> SleepReady;

		private readonly steamcmdplugin.SteamQueryServer steamServer;
		private readonly steamcmdplugin.UdpPacketWaiter udpServer;

		public bool IsActive { get; private set; }
		public bool IsAvailable { get; private set; } = false;

		/// <summary>
		/// A port of zero or less creates no listener for it, leaving that field null; the
		/// null-conditional calls below rely on this.
		/// </summary>
		public UniversalSleep(IPAddress Host, int QueryPort, int UdpPort, GenericModuleConfig.SleepWakeupModes WakeupMode, ILogger log)
		{
			host = Host;
			queryPort = QueryPort;
			udpPort = UdpPort;
			wakeupMode = WakeupMode;

			if (QueryPort > 0)
			{
				steamServer = new steamcmdplugin.SteamQueryServer(Host, QueryPort, log);
				// The two Steam flags are exclusive here: if both are set, only the per-packet
				// event is wired and OnSteamQuery is ignored.
				if (wakeupMode.HasFlag(GenericModuleConfig.SleepWakeupModes.OnSteamQueryUDPPacket))
				{
					steamServer.PacketReceived += Server_SteamQueryPacketReceived;
				}
				else if (wakeupMode.HasFlag(GenericModuleConfig.SleepWakeupModes.OnSteamQuery))
				{
					steamServer.ServerQueryReceived += Server_ServerQueryReceived;
				}
			}

			if (UdpPort > 0)
			{
				udpServer = new steamcmdplugin.UdpPacketWaiter(Host, UdpPort, log);
				if (wakeupMode.HasFlag(GenericModuleConfig.SleepWakeupModes.OnUDPPacket))
				{
					udpServer.UDPPacketReceived += UdpServer_UDPPacketReceived;
				}

				// With no query port, or with wakeup exactly OnUDPPacket, no cached query reply is
				// needed, so sleep is available at once; otherwise it waits for ServerStarted.
				if (QueryPort == 0 || WakeupMode == GenericModuleConfig.SleepWakeupModes.OnUDPPacket)
				{
					IsAvailable = true;
				}
			}
		}

		private void UdpServer_UDPPacketReceived(object sender, EventArgs e)
		{
			Wakeup?.Invoke(this, new WakeupReasonEventArgs(GenericModuleConfig.SleepWakeupModes.OnUDPPacket));
		}

		private void Server_ServerQueryReceived(object sender, EventArgs e)
		{
			Wakeup?.Invoke(this, new WakeupReasonEventArgs(GenericModuleConfig.SleepWakeupModes.OnSteamQuery));
		}

		private void Server_SteamQueryPacketReceived(object sender, EventArgs e)
		{
			Wakeup?.Invoke(this, new WakeupReasonEventArgs(GenericModuleConfig.SleepWakeupModes.OnSteamQueryUDPPacket));
		}

		#region Server Management functions
		public async void ServerStarted()
		{
			if (steamServer is not null)
			{
				// A wildcard bind address cannot be queried directly, so the loopback address is
				// used instead.
				var qData = await steamcmdplugin.SteamQueryClient.GetServerInfo(host.Equals(IPAddress.Any) || host.Equals(IPAddress.IPv6Any) ? IPAddress.Loopback : host, queryPort);
				// A null reply leaves IsAvailable false and raises no SleepReady, so Sleep keeps
				// refusing.
				if (qData is not null)
				{
					steamServer.responsedata = qData;
					IsAvailable = true;
					this.SleepReady?.Invoke(this, null);
				}
			}
			else
			{
				IsAvailable = true;
				SleepReady?.Invoke(this, null);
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

			// A missing listener counts as a successful start, so a UDP-only setup succeeds on
			// udpResult alone.
			var qResult = steamServer?.Init() ?? true;
			var udpResult = udpServer?.Init() ?? true;
			// IsActive becomes true even when a listener fails to start, so a further Sleep call
			// is refused until Stop runs.
			IsActive = true;

			return ActionResult.FromBool(qResult && udpResult);
		}

		/// <summary>
		/// Shuts down whichever listeners exist and clears IsActive, whether or not Sleep ran;
		/// IsAvailable is left unchanged.
		/// </summary>
		public void Stop()
		{
			steamServer?.Shutdown();
			udpServer?.Shutdown();
			IsActive = false;
		}
		#endregion
	}
}
