using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace GenericModule
{
	public class GenericModuleConfig : SettingStore
	{
		/// <summary>
		/// Modes combine: OnUDPPacket | OnSteamQuery is 3.
		/// </summary>
		[Flags]
		public enum SleepWakeupModes
		{
			None = 0,
			OnUDPPacket = 1,
			OnSteamQuery = 2,
			OnSteamQueryUDPPacket = 4,
		}

		public enum UpdateSteps
		{
			SteamCMD,
		}

		public class UpdateStage
		{
			public string UpdateStageName = "";
			public UpdateSteps UpdateSource = UpdateSteps.SteamCMD;
			public SupportedOS UpdateSourcePlatform = SupportedOS.All;
			public Architecture UpdateSourceArch = Architecture.All;
			//SteamCMD: the Steam app ID to install into RootDir/<app ID>
			public string UpdateSourceData = "";
		}

		public class AppSettingsSection : SettingSectionStore
		{
			public Dictionary<string, string> AppSettings = new Dictionary<string, string>();
			public List<UpdateStage> UpdateSources = new List<UpdateStage>();
			public List<UpdateStage> PreStartStages = new List<UpdateStage>();
			public int MaxUsers = 10;
			public string BaseDirectory = "./generic/";
			public string RootDir = "./generic/";
			public List<PortRequirement> Ports = new List<PortRequirement>();
			public int ApplicationPort1 = 0;
			public int ApplicationPort2 = 0;
			public int ApplicationPort3 = 0;
			public int RemoteAdminPort = 0;
			public bool SupportsLiveSettingsChanges = false;
			//{0} is the setting's name, {1} its new value
			public string LiveSettingChangeCommandFormat = "set {0} {1}";

			//The server's executable per OS, relative to BaseDirectory (else found on the PATH)
			public Dictionary<SupportedOS, string> Executable = new Dictionary<SupportedOS, string>();
			public string CommandLineArgs = "";
			//How each setting with IncludeInCommandLine is added to the command line: {0} is its ParamFieldName, {1} its value
			public string CommandLineParameterFormat = "-{0} {1}";
			//Relative to BaseDirectory
			public string WorkingDir = "";
			//Sent to the server to stop it; when empty the server is killed
			public string ExitString = "";
			public string ApplicationIPBinding = "0.0.0.0";

			public bool SupportsUniversalSleep = false;
			public SleepWakeupModes WakeupMode = SleepWakeupModes.OnUDPPacket;
			//Templated port numbers, e.g. {{$GamePort}}; 0 or empty: not listened on while asleep
			public string UniversalSleepSteamQueryPort = "";
			public string UniversalSleepApplicationUDPPort = "";

			/// <summary>
			/// Not saved. It is filled at runtime by TryGetExternalIP.
			/// </summary>
			[JsonIgnore]
			public string ExternalIP = "";

			public IDictionary<string, string> GetSharedVariables()
			{
				var result = new Dictionary<string, string>()
				{
					{ "$FullBaseDir", Path.GetFullPath(BaseDirectory) },
					{ "$ApplicationIPBinding", ApplicationIPBinding },
					{ "$ExternalIP", ExternalIP },
					{ "$MaxUsers", MaxUsers.ToString() },
				};
				foreach (var port in Ports)
				{
					// Port keys gain a "$": Ref "GamePort" becomes "$GamePort", written in
					// templates as {{$GamePort}}.
					result[$"${port.Ref}"] = port.Port.ToString();
				}
				return result;
			}

			//Fills each {{name}} from the settings, then from the shared variables; unknown names stay as they are.
			public string GetTemplatedValue(string Template, SupportedOS OS)
			{
				// Null or empty is returned unchanged.
				if (string.IsNullOrEmpty(Template)) { return Template; }
				var shared = GetSharedVariables();
				// The lazy ".+?" makes "{{a}}-{{b}}" two names rather than one spanning both.
				return Regex.Replace(Template, @"{{(.+?)}}", m => {
					var name = m.Groups[1].Value;
					// An app setting wins over a shared variable of the same name. An unknown name
					// such as {{x}} is left as "{{x}}".
					return AppSettings.TryGetValue(name, out var value) || shared.TryGetValue(name, out value) ? value : m.Value;
				});
			}

			public string GetValue(DynamicSettingSpec Spec, SupportedOS OS)
			{
				// Uses the stored value, else the spec's default, else an empty string, and then
				// fills its templates.
				return GetTemplatedValue(AppSettings.TryGetValue(Spec.FieldName, out var value) ? value : Spec.DefaultValue ?? "", OS);
			}

			//The first IPv4 address of a network interface that is up, found locally.
			public void TryGetExternalIP()
			{
				// IPv6 and loopback addresses are skipped. If nothing qualifies, the previous
				// ExternalIP is kept.
				ExternalIP = NetworkInterface.GetAllNetworkInterfaces()
					.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.SelectMany(n => n.GetIPProperties().UnicastAddresses)
					.Select(a => a.Address)
					.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? ExternalIP;
			}
		}

		public class ConsoleSettings : SettingSectionStore
		{
			//Command sent to the server => the name users see
			public Dictionary<string, string> UserActions = new Dictionary<string, string>();
			//Output patterns: ready, and a user joining or leaving (named groups "username" and optionally "userid")
			public string AppReadyRegex = "";
			public string UserJoinRegex = "";
			public string UserLeaveRegex = "";
		}

		public class MetaSettings : SettingSectionStore
		{
			public List<string> ImportableExtensions = new List<string>();
		}

		public AppSettingsSection App = new AppSettingsSection();
		public ConsoleSettings Console = new ConsoleSettings();
		public MetaSettings Meta = new MetaSettings();
	}
}
