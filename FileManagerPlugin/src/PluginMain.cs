/*
 * Hosts the file manager plugin: it loads its settings, builds the web methods object that also
 * serves as the virtual file service, and, when enabled, runs an embedded SFTP/SCP server. Init
 * must run before PostInit, because PostInit and the shell commands use the vfs field that Init
 * assigns. PostInit binds the server, wires its connect, authentication, shell-command and error
 * events, and installs an Ed25519 host key that GetKey loads from settings or creates and saves
 * there. Shell commands resolve file names against the console's current path, with cat, unzip and
 * wget first checking the web session's permissions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using GSMyAdmin.Authentication;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;
using ModuleShared;

namespace FileManagerPlugin
{
	public class PluginMain : AMPPlugin
	{
		public override IEnumerable<SettingStore> SettingStores
		{
			get
			{
				return new List<SettingStore>
				{
					this._settings
				};
			}
		}

		/// <summary>
		/// Reacts only to the honeypot setting being switched off: the bans it produced are then
		/// lifted through the authentication provider. Switching it on does nothing here.
		/// </summary>
		void Settings_SettingModified(object sender, SettingModifiedEventArgs e)
		{
			if (e.NodeName == "FileManagerPlugin.Security.HoneypotSFTPLogins" && !this._settings.Security.HoneypotSFTPLogins)
			{
				this._auth.ClearBans();
			}
		}
		public PluginMain(
			ILogger log,
			IConfigSerializer config,
			IPlatformInfo platformInfo,
			IRunningTasksManager taskManager,
			IApplicationWrapper Application,
			IFeatureManager Features,
			IAuthenticationProvider auth,
			IAMPInstanceInfo info,
			IAuditLog audit
		)
		{

			// Settings are loaded before anything else so that the SettingModified subscription
			// below has a store to attach to.
			_settings = config.Load<FileManagerSettingStore>("", true, null);
			_config = config;
			_tasks = taskManager;
			this._platform = platformInfo;
			_features = Features;
			_auth = auth;
			this.info = info;
			this.audit = audit;

			_log = log;
			_app = Application;
            // The virtual directory service is created empty here; PostInit fills it from the
            // settings and Init registers it as a feature.
            vds = new VirtualDirectoryService();
            _settings.SettingModified += Settings_SettingModified;

		}
		void Server_ErrorOccurred(object sender, Rebex.Net.Servers.ErrorEventArgs e)
		{


			// Sessions that have not authenticated have no user name, so the log falls back to
			// "Anonymous".
			_log.Error((FormattableString)$"SFTP Server error occurred for {e.Session?.UserName ?? "Anonymous"}");

			if (e.Session?.Context is IWebSession userSession)
			{
				_log.Error((FormattableString)$"{userSession.SessionID} via {userSession.Source}");
			}

			_log.WriteException(e.Error);
		}

        /// <summary>
        /// Hooks a few shell commands into the embedded server; any command not matched below
        /// leaves e.Action unset, so this handler adds nothing for it. Handlers return 0 on
        /// success, 1 on a usage or file error, and -1 when the session is not a web session or
        /// lacks permission.
        /// </summary>
        void Server_ShellCommand(object sender, ShellCommandEventArgs e)
		{
			string command = e.Command;
		if (command == "ampinstmgr")
		{
			e.WriteLine("Coming soon...");
			e.ExitCode = 0;
		}
		else
		{
            switch (command)
			{
				case "md5sum":
					e.Action = HandleMd5sum;
					break;
				case "unzip":
					// The lambdas capture e.Session so that the handlers can check the caller's
					// permissions, which the md5sum handler does not need.
					e.Action = (args, console) => HandleUnzip(args, console, e.Session);
					break;
				case "wget":
					e.Action = (args, console) => HandleWget(args, console, e.Session);
					break;
				case "cat":
					e.Action = (args, console) => HandleCat(args, console, e.Session);
					break;
				case "cls":
				case "clear":
					e.Action = (args, console) => { console.Clear(); return 0; };
					break;
					}
				}
			}
		/// <summary>
		/// Prints a text file line by line, provided the caller's web session may download files.
		/// </summary>
		private int HandleCat(string[] args, SshConsole console, ServerSession session)
		{
			if (!(session.Context is IWebSession userSession) || !userSession.HasPermission(WebMethods.FileManagerPermissions.DownloadFiles))
			{
				return -1;
			}
			if (args.Length < 1)
			{
				console.WriteLine("Filename required.");
				return 1;
			}
			// AMPSession.Current is set to the caller before the file lookup, so that vfs resolves
			// the path for this user.
			AMPSession.Current = userSession;
			// CurrentPath loses its first character before the file name is appended: "/mods" and
			// "a.txt" give "mods/a.txt", while the root "/" gives "/a.txt".
			FileInfo file = this.vfs.GetFile(console.CurrentPath.Substring(1) + "/" + args.FirstOrDefault(), false);
			if (file == null || !file.Exists)
			{
				console.WriteLine("No such file.");
				return 1;
			}
			foreach (string line in File.ReadLines(file.FullName))
			{
				console.WriteLine(line);
			}
			return 0;
		}
		private int HandleUnzip(string[] args, SshConsole console, ServerSession serverSession)
		{

			if (!(serverSession.Context is IWebSession userSession))
			{
				return -1;
			}
			if (!userSession.HasPermission(WebMethods.FileManagerPermissions.ExtractArchive))
			{
				return -1;
			}
			if (args.Length < 1)
			{
				console.WriteLine("Filename required.");
				return 1;
			}

			string sourceFile = console.CurrentPath.Substring(1) + "/" + args.FirstOrDefault();

			string targetFile = console.CurrentPath.Substring(1);


			// The archive is extracted into the console's current directory, resolved the same way
			// as the source path.
			ActionResult actionResult = this.vfs.ExtractArchive(sourceFile, targetFile);
			RunningTask task = actionResult as RunningTask;
			if (task != null)
			{
				console.WriteLine($"Extracting {sourceFile} to {targetFile}...");
				// Each progress report from the task prints a percentage line to this console; the
				// handler is detached once the wait call returns.
				EventHandler<EventArgs> progressHandler = delegate (object s, EventArgs e)
				{
					console.WriteLine($"Extracting: {task.ProgressPercent}%...");
				};
				task.ProgressChanged += progressHandler;
				task.WaitForCompletionAsync().UnwrapTask();
				task.ProgressChanged -= progressHandler;
				console.WriteLine("\nDone!");
			}
			else
			{
				// A result that is not a task is only reported when its Status is false; a
				// successful non-task result returns 0 without output.
				if (!actionResult.Status)
				{
					console.WriteLine("Unable to unzip: " + actionResult.Reason);
					return 1;
				}
			}
			return 0;
		}

        /// <summary>
        /// Downloads a URL into the current directory, naming the file after the URL's last path
        /// segment.
        /// </summary>
        private int HandleWget(string[] args, SshConsole console, ServerSession serverSession)
        {

            if (!(serverSession.Context is IWebSession userSession))
            {
                return -1;
            }
            if (!userSession.HasPermission(WebMethods.FileManagerPermissions.DownloadFromURL))
            {
                return -1;
            }
            if (args.Length < 1)
            {
                console.WriteLine("URL required.");
                return 1;
            }

            if (!Uri.TryCreate(args.FirstOrDefault(), UriKind.Absolute, out var targetUrl))
            {
                console.WriteLine("Invalid URI.");
                return 1;
            }

            // For a URL whose path is /files/a.zip, Segments ends with "a.zip", so the target is
            // "<current dir>/a.zip".
            string targetFile = console.CurrentPath.Substring(1) + "/" + targetUrl.Segments.LastOrDefault();
            var targetOut = this.vfs.GetFile(targetFile, false);

            if (targetOut == null)
            {
                console.WriteLine("Can't do that.");
                return 1;
            }

            // The task is created only to carry progress for the console; it is not handed to the
            // running-tasks manager.
            RunningTask task = new RunningTask(null);
            console.WriteLine($"Downloading {targetUrl} to {targetFile}...");
            EventHandler<EventArgs> progressHandler = delegate (object s, EventArgs e)
           {
               console.WriteLine($"Downloading: {task.ProgressPercent}%...");
           };
            task.ProgressChanged += progressHandler;

            Utilities.DownloadFileWithProgressAsync(targetUrl.ToString(), targetOut.FullName, task, true, "CaldaNix/AMP_DLM").UnwrapTask();

            task.ProgressChanged -= progressHandler;
            console.WriteLine($"\nDone!");


            return 0;

        }

        /// <summary>
        /// Prints the file's MD5 digest as 32 lowercase hex characters, a tab and the file name, in
        /// md5sum's output layout.
        /// </summary>
        private int HandleMd5sum(string[] args, SshConsole console)
		{
			if (args.Length < 1)
			{
				console.WriteLine("Filename required.");
				return 1;
			}
			FileInfo file = this.vfs.GetFile(console.CurrentPath.Substring(1) + "/" + args.FirstOrDefault(), false);
			if (file == null || !file.Exists)
			{
				console.WriteLine("No such file.");
				return 1;
			}
			string text;
			using (MD5 md = MD5.Create())
			{
				using (FileStream fileStream = file.OpenRead())
				{
					// BitConverter gives dash-separated uppercase pairs such as "9E-10-7D";
					// removing dashes and lowercasing yields "9e107d".
					text = BitConverter.ToString(md.ComputeHash(fileStream)).Replace("-", "").ToLowerInvariant();
				}
			}
			console.WriteLine(text + "\t" + file.Name);
			return 0;
		}

		/// <summary>
		/// The single WebMethods instance is the API surface, the vfs used by shell commands and
		/// authentication, and the registered transfer handler.
		/// </summary>
		public override void Init(out WebMethodsBase APIMethods)
		{
			WebMethods webMethods = new WebMethods(this._settings, this._tasks, this._platform.OS, this._log, vds);
			APIMethods = webMethods;
			this.vfs = webMethods;
			_features.RegisterFeature<IVirtualDirectoryService>(vds);
			this._features.RegisterFeature<IWSTransferHandler>(webMethods);
		}


		public override bool HasFrontendContent => true;


		/// <summary>
		/// True when the path holds any character the platform rejects in paths.
		/// </summary>
		private bool PathContainsInvalidCharacters(string TestPath)
		{
			return Path.GetInvalidPathChars().Any(c => TestPath.Contains(c));
		}

		/// <summary>
		/// Returns the stored Ed25519 host key if the setting holds one; an empty, undecodable or
		/// non-Ed25519 value, or any load failure, falls through to generating a new key.
		/// </summary>
		private SshPrivateKey GetKey()
		{
			if (!string.IsNullOrWhiteSpace(this._settings.SFTP.SFTPKey))
			{
				try
				{
					var privateKey = new SshPrivateKey(Convert.FromBase64String(this._settings.SFTP.SFTPKey), null);
					if (privateKey.KeyAlgorithm != SshHostKeyAlgorithm.Ed25519)
					{
						_log.Warning("Existing keypair was not an ED25519 keypair. A new keypair will be generated.");
					}
					else
					{
						return privateKey;
					}
				}
				catch (FormatException)
				{
					_log.Warning("Existing keypair wasn't in a valid format. A new keypair will be generated.");
				}
				catch (Exception ex)
				{
					_log.Error("Failure loading existing SSH keypair.");
					_log.WriteException(ex);
				}
			}

			_log.Notice("No SSH keypair available for embedded server, generating new keypair...");

			var generatedKeypair = SshPrivateKey.Generate(SshHostKeyAlgorithm.Ed25519);
			generatedKeypair.Comment = $"Generated by AMP";

			_log.Notice((FormattableString)$"Generated new keypair with fingerprint {Convert.ToBase64String(generatedKeypair.Fingerprint.ToArray(SignatureHashAlgorithm.SHA256))}");

			using (MemoryStream outputStream = new MemoryStream())
			{
				// The new key is stored in OpenSSH format as Base64 and the settings are saved, so
				// later starts reuse the same host key and fingerprint.
				generatedKeypair.Save(outputStream, null, SshPrivateKeyFormat.OpenSsh);
				this._settings.SFTP.SFTPKey = Convert.ToBase64String(outputStream.ToArray());
				this._config.Save(this._settings, "");
			}

			return generatedKeypair;
		}

		/// <summary>
		/// Sets the base path, registers additional virtual directories, then, if SFTP is enabled,
		/// configures and starts the server.
		/// </summary>
		public override void PostInit()
		{
			IPEndPoint sftpEndpoint = null;
			if (!this._settings.FileManager.OverrideBasePath)
			{
				// Unless overridden, the base path follows the application directory, or "./" when
				// that is null.
				this._settings.FileManager.BasePath = (this._app.BaseDirectory ?? "./");
			}
			// Entries whose path is blank or contains invalid path characters are skipped rather
			// than registered.
			vds.RegisterRange(
				this._settings.FileManager.AdditionalVirtualDirectories
					.Where(kvp => !(this.PathContainsInvalidCharacters(kvp.Value) || string.IsNullOrWhiteSpace(kvp.Value)))
					.Select(kvp => new KeyValuePair<string, DirectoryInfo>(kvp.Key, new DirectoryInfo(kvp.Value)))
			);
			if (this._settings.SFTP.SFTPEnabled)
			{
				try
				{
					sftpEndpoint = new IPEndPoint(this._settings.SFTP.SFTPIPBinding, this._settings.SFTP.SFTPPortNumber);
					if (_platform.OS == SupportedOS.Linux)
					{
						Rebex.Security.Cryptography.AsymmetricKeyAlgorithm.Register(Rebex.Security.Cryptography.EllipticCurveAlgorithm.Create);
					}
					FTPAuthProvider provider = new FTPAuthProvider(_auth, _log, vfs, this.audit, this._settings);

					FileServer InternalServer = new FileServer();

					Licensing.Key = "REBEX_LICENSE_KEY_PLACEHOLDER";

					// SFTP and SCP are bound on the same endpoint.
					InternalServer.Bind(sftpEndpoint, FileServerProtocol.Sftp);
					InternalServer.Bind(sftpEndpoint, FileServerProtocol.Scp);

					InternalServer.Connecting += provider.ClientConnecting;
					InternalServer.Authentication += provider.AuthenticateSFTP;

					InternalServer.ShellCommand += this.Server_ShellCommand;

					InternalServer.ErrorOccurred += this.Server_ErrorOccurred;
					Rebex.Security.Cryptography.CryptoHelper.SetOption(InternalServer.Settings.SshParameters, "SoftwareVersion", "AMP Embedded SSH // AMP");
					InternalServer.Settings.ShellWelcomeMessage = "Welcome To CaldaNix AMP Embedded SSH";

					InternalServer.Settings.ShellSystemType = $"AMP Embedded SSH // AMP // {_platform.OS} {_platform.PlatformName} on {_platform.CPUInfo.ModelName} ({_platform.SystemType})";

					InternalServer.Settings.ShellHostName = $"AMP-{info.InstanceName}";
					// The native filesystem option is enabled only on Windows.
					InternalServer.Settings.UseNativeFilesystem = (_platform.OS == SupportedOS.Windows);


					Rebex.Security.Cryptography.AsymmetricKeyAlgorithm.Register(Rebex.Security.Cryptography.Curve25519.Create);
					InternalServer.Settings.SshParameters.KeyExchangeAlgorithms &= ~SshKeyExchangeAlgorithm.Curve25519;

					// Remove broken AES/GCM
					InternalServer.Settings.SshParameters.EncryptionModes &= ~SshEncryptionMode.AESGCM;

					InternalServer.Settings.SshParameters.Compression = this._settings.SFTP.EnableCompression;

					var loadedKeypair = GetKey();

					_log.Notice((FormattableString)$"Using keypair with fingerprint {Convert.ToBase64String(loadedKeypair.Fingerprint.ToArray(SignatureHashAlgorithm.SHA256))}");

					InternalServer.Keys.Add(loadedKeypair);

					// Host key algorithms are limited to Ed25519, the only kind GetKey returns.
					InternalServer.Settings.SshParameters.HostKeyAlgorithms = SshHostKeyAlgorithm.Ed25519;

					InternalServer.Start();

					_log.Info((FormattableString)$"SFTP Server started on {sftpEndpoint.Address}:{sftpEndpoint.Port}");


				}
				catch (SocketException ex)
				{
					_log.Error((FormattableString)$"Unable to start SFTP server on {sftpEndpoint.Address}:{sftpEndpoint.Port}.");
					_log.WriteException(ex);
				}
				catch (Exception ex)
				{
					_log.Error("Unable to start SFTP server.");
					_log.WriteException(ex);
				}



			}
		}

		private readonly IApplicationWrapper _app;

		private readonly FileManagerSettingStore _settings;

		private readonly IConfigSerializer _config;

		private readonly IRunningTasksManager _tasks;

		private readonly IPlatformInfo _platform;

		private readonly IFeatureManager _features;

		private readonly IAuthenticationProvider _auth;

		private readonly IAMPInstanceInfo info;

		private readonly IAuditLog audit;

		private readonly ILogger _log;

		private readonly IVirtualDirectoryService vds;

		/// <summary>
		/// Not readonly because Init assigns it after construction; it is null until then.
		/// </summary>
		private IVirtualFileService vfs;
	}
}
