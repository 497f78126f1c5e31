/*
 * Declares the file manager's persisted settings in three sections: upload, download and archive
 * security; base path and virtual directories; and the SFTP listener. Attributes on each field
 * supply the label, description and grouping used to present it. Provisioning defaults, restart
 * requirements and encrypted storage are declared on the fields that need them. FTPAuthProvider
 * reads Security.HoneypotSFTPLogins on every SFTP login.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Configuration;
using ModuleShared;
using System.Linq;

namespace FileManagerPlugin {
	[Description("File Manager")]
	public class FileManagerSettingStore : SettingStore {
		public SecuritySettings Security = new SecuritySettings();
		public FileManagerSettings FileManager = new FileManagerSettings();
		public SFTPServerSettings SFTP = new SFTPServerSettings();

		[Description("Security and Privacy")]
		[SettingsGroupName("File Manager:draft")]
		public class SecuritySettings : SettingSectionStore {
			[WebSetting("Restrict uploadable extensions", "Whether or not the types of files that can be uploaded should be restricted", false, "", "", "", false, "", "", "", null, 4)]
			public bool RestrictUploadExtensions = false;

			[WebSetting("Restrict downloadable extensions", "Whether or not the types of files that can be downloaded should be restricted", false, "", "", "", false, "", "", "", null, 6)]
			public bool RestrictDownloadExtensions = false;

			[WebSetting("Allow extension changes", "Allowing extension changes could let a user upload a file as one type, and change it later", false, "", "", "", false, "", "", "", null, 2)]
			public bool AllowExtensionChange = false;

			[WebSetting("Allow archive operations", "Allow folders to be archived, and archives to be extracted", false, "", "", "", false, "", "", "", null, 0)]
			public bool AllowArchiveOperations = true;

			/// <summary>
			/// By its description, this ties extraction to the UploadableExtensions list rather
			/// than to a separate list.
			/// </summary>
			[WebSetting("Restrict Archive Extractions", "Only allow extensions in the approved 'upload' list to be extracted from archives", false, "", "", "", false, "", "", "", null, 1)]
			public bool OnlyExtractUploadableExtensionsFromArchives = true;

			/// <summary>
			/// Entries have no leading dot. The download and upload lists start with the same 21
			/// extensions but are edited separately.
			/// </summary>
			[WebSetting("Downloadable Extensions", "Which file extensions can be downloaded via the file manager or via SFTP", false, "", "", "", false, "", "", "", null, 7)]
			public List<string> DownloadableExtensions = new List<string> { "yml", "json", "txt", "conf", "cfg", "dat", "mca", "png", "log", "gz", "jar", "xml", "craft", "schematic", "config", "map", "zip", "lua", "csv", "ini", "mod" };

			[WebSetting("Uploadable Extensions", "Which file extensions can be Uploaded via the file manager or via SFTP", false, "", "", "", false, "", "", "", null, 5)]
			public List<string> UploadableExtensions = new List<string> { "yml", "json", "txt", "conf", "cfg", "dat", "mca", "png", "log", "gz", "jar", "xml", "craft", "schematic", "config", "map", "zip", "lua", "csv", "ini", "mod" };

			/// <summary>
			/// When true, any login name in FTPAuthProvider.BanUsernames bans the client IP, even
			/// if that name is a real account.
			/// </summary>
			[WebSetting("Honeypot SFTP Login Attempts", "Automatically bans IP addresses from SFTP logins if they try to login as [common usernames](https://community.example/t/honeypot-usernames/2296?utm_source=ampsettings&utm_content=honeypot). Make sure you're not using any of these names as an AMP username to login.", false, "", "", "", false, "", "", "", null, 3)]
			public bool HoneypotSFTPLogins = true;
		}

		[Description("File Manager"), SettingsGroupName("Virtual Directories:drive_file_move")]
		public class FileManagerSettings : SettingSectionStore {
			/// <summary>
			/// Carries no WebSetting attribute, unlike the settings around it.
			/// </summary>
			public bool OverrideBasePath = false;

			[WebSetting("File Manager Base Path", "", true, "", "HIDDEN", "", true, "", "", "", null, 10)]
			public string BasePath = "";

			/// <summary>
			/// Keys are display names and values are directory paths, as the DictionaryExtendedInfo
			/// example pair shows.
			/// </summary>
			[WebSetting("Virtual Directories", "Additional directories to show up as shortcuts inside the file manager", false, "", "", "", false, "", "", "", null, 10), DictionaryExtendedInfo("Display Name", "Directory", "MyDirectory", "/path/to/directory")]
			public Dictionary<string, string> AdditionalVirtualDirectories = new Dictionary<string, string>();

			/// <summary>
			/// Marked RestartRequired; a change takes effect only after a restart.
			/// </summary>
			[WebSetting("Enable direct file transfers", "Bypasses the API for file transfers. A restart of AMP is required for this setting change to take effect.", false, "", "", "", true, "", "", "", "Transfers:settings_ethernet", 10), RestartRequired]
			public bool FastFileTransfers = true;
		}

		[Description("File Manager"), SettingsGroupName("Transfers:settings_ethernet")]
		public class SFTPServerSettings : SettingSectionStore {
			[WebSetting("Enable SFTP Compression", "Compression increases transfer speeds at the expense of higher CPU usage.", false, "", "", "", false, "", "", "", null, 10)]
			public bool EnableCompression = false;

			[WebSetting("Enable Websocket Uploads (Experimental)", "Use websockets to perform file transfers. Faster, but may cause issues with certain reverse proxy setups.", false, "", "", "", true, "", "", "", null, 10)]
			public bool EnableWebsocketUploads = false;

			/// <summary>
			/// The provisioning default is false, while the field itself defaults to true.
			/// </summary>
			[WebSetting("Enable SFTP", "Whether or not SFTP is enabled", true, "", "", "", true, "", "", "", null, 10), ProvisionSetting("Enable SFTP", null, false, null, null)]
			public bool SFTPEnabled = true;

			/// <summary>
			/// The provisioning type is TCPPort with the same default of 2223. RelatedSetting names
			/// the binding field below.
			/// </summary>
			[WebSetting("SFTP Port", "The port number the SFTP server listens on", true, "", "", "", true, "", "", "", null, 10), ProvisionSetting("SFTP Port", "TCPPort", 2223, null, null), RelatedSetting("SFTPIPBinding")]
			public int SFTPPortNumber = 2223;

			[ProvisionSetting("SFTP IP Binding", "IPAddress", "0.0.0.0", "SFTP Server", "sftp://{0}")]
			public IPAddress SFTPIPBinding = IPAddress.Any;

			/// <summary>
			/// Starts empty and is kept encrypted in storage.
			/// </summary>
			[StoreEncrypted(true)]
			public string SFTPKey = "";
		}
	}
}
