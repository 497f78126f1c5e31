/*
 * Runs the SFTP server's connection and login callbacks on top of the panel's normal
 * authentication provider. Connections from banned IPs are turned away before any login. Each
 * login is wrapped in a minimal fake HTTP request so the shared Authenticate method can judge it.
 * A two-factor code may be appended to the password, and honeypot usernames get the client's IP
 * banned. Accepted logins must also hold the SFTP permission, after which the session becomes
 * current and the user is handed a file system bound to that session.
 */
using System;
using System.Linq;
using System.Net;
using GSMyAdmin.Authentication;
using Rebex.Net;
using Rebex.Net.Servers;
using GSMyAdmin;
using ModuleShared;
using m.Http;

namespace FileManagerPlugin {
	internal class FTPAuthProvider {
		public enum SFTPEvents {
			IPBan
		}

		private const int TwoFactorKeyLen = 6;

		/// <summary>
		/// Matched against the lower-cased login name, so entries must stay lower case to ever
		/// match.
		/// </summary>
		public readonly string[] BanUsernames = { "apache", "debian", "ftp", "mysql", "oracle", "pi", "postgres", "root", "sshd", "test", "ubuntu", "user", "glassfish", "hadoop" };

		private readonly IAuthenticationProvider auth;
		private readonly ILogger log;
		private readonly IVirtualFileService vfs;
		private readonly IAuditLog audit;
		private readonly FileManagerSettingStore settings;

		public FTPAuthProvider(IAuthenticationProvider auth, ILogger log, IVirtualFileService vfs, IAuditLog audit, FileManagerSettingStore settings) {
			this.auth = auth;
			this.log = log;
			this.vfs = vfs;
			this.audit = audit;
			this.settings = settings;
		}

		/// <summary>
		/// Connection-level gate, so a banned IP is dropped before any credentials are checked.
		/// </summary>
		public void ClientConnecting(object sender, ConnectingEventArgs e) {
			bool banned = auth.IsIPBanned(e.ClientAddress);

			e.Accept = !banned;

			if (banned) {
				log.Activity($"{e.ClientAddress} has been banned from SFTP, ignoring connection attempt...");
			}
		}

		/// <summary>
		/// With public-key auth, the key's base64 form is passed in the two-factor slot on the
		/// first attempt. The honeypot check runs after that attempt and rejects even valid
		/// credentials.
		/// </summary>
		public void AuthenticateSFTP(object sender, AuthenticationEventArgs e) {
			var twoFactorKey = string.Empty;
			var password = e.Password;

			if (e.Key != null) {
				twoFactorKey = Convert.ToBase64String(e.Key.GetPublicKey());
			}

			SFTPRequest request = new SFTPRequest((e.ClientEndPoint as IPEndPoint), e.ClientSoftwareIdentifier);

			var authResult = auth.Authenticate(request, e.UserName, password, twoFactorKey, false).UnwrapTask();

			log.Activity($"SFTP connection request from {e.ClientAddress} ({e.ClientSoftwareIdentifier})");

			// For example, "Root" lower-cases to "root", which bans the IP, writes an audit entry
			// and rejects the login.
			if (settings.Security.HoneypotSFTPLogins && BanUsernames.Contains(e.UserName.ToLowerInvariant())) {
				audit.AddAuditLogEntry(SFTPEvents.IPBan, $"{e.ClientAddress} was banned for using a honeypot username ({e.UserName})");
				auth.BanIP(e.ClientAddress);
				e.Reject();
				return;
			}

			if (authResult.Result == AuthenticationResult.Allowed) {
				LoginSuccess(e, authResult.Permissions, authResult.Session);
				return;
			}

			// For example, "hunter2123456" (13 chars) splits into password "hunter2" and key
			// "123456". At six chars or fewer nothing is split, so the retry repeats the first
			// attempt unchanged.
			if (authResult.Result == AuthenticationResult.TwoFactorRequired) {
				// The last six characters are the two factor key
				if (e.Password.Length > TwoFactorKeyLen) {
					twoFactorKey = e.Password.Substring(e.Password.Length - TwoFactorKeyLen, TwoFactorKeyLen);
					password = e.Password.Substring(0, e.Password.Length - TwoFactorKeyLen);
				}

				authResult = auth.Authenticate(request, e.UserName, password, twoFactorKey, false).UnwrapTask();

				if (authResult.Result == AuthenticationResult.Allowed) {
					LoginSuccess(e, authResult.Permissions, authResult.Session);
					e.Context = authResult.Session;
					return;
				}

				// Falls through to the denial log and rejection below.
				e.Session.SendMessage("2FA Required, please append a 2FA token to the end of your password.");
			}

			// The reason is appended in parentheses only when it is not blank, e.g.
			// "TwoFactorRequired(…)".
			log.Activity($"SFTP authentication denied for {e.UserName}@{e.ClientAddress} : {authResult.Result}{(string.IsNullOrWhiteSpace(authResult.Reason) ? "" : "(" + authResult.Reason + ")")}");

			e.Reject();
		}

		/// <summary>
		/// Only an exact true permission state passes; false or null rejects even though the
		/// credentials were valid.
		/// </summary>
		private void LoginSuccess(AuthenticationEventArgs e, System.Collections.Generic.List<string> permissions, IWebSession session) {
			if (RequiresPermissions.CalculatePermissionState(WebMethods.FileManagerPermissions.ConnectViaSFTP, permissions) == true) {
				log.Activity($"SFTP login success for {e.UserName}@{e.ClientAddress}");
			} else {
				log.Activity("SFTP Auth failed - User login valid but does not have permission to use SFTP");
				e.Reject();
				return;
			}

			// Must be set before the file system is built, so later operations run under this
			// session.
			AMPSession.Current = session;

			// Copies the permissions the auth result granted into the session's own permission
			// list.
			permissions.ForEach(session.Permissions.Add);

			var user = new FileServerUser(e.UserName, "");

			user.SetFileSystem(new SFTPFileSystemProvider(session, vfs, audit, log), null);

			e.Accept(user, session);
		}

		#region Simple SFTP Request for Auth with TOTP

		/// <summary>
		/// Exists only to satisfy the authentication provider's HTTP-shaped API. It reports a
		/// secure POST with an empty path, query and body, and carries the client IP and SSH
		/// software string as headers.
		/// </summary>
		internal class SFTPRequest : IHttpRequest {
			private IPEndPoint remoteEndPoint;

			public System.Net.IPEndPoint RemoteEndPoint {
				get {
					return remoteEndPoint;
				}
			}

			public bool IsSecureConnection {
				get {
					return true;
				}
			}

			public Method Method {
				get {
					return Method.POST;
				}
			}

			public Uri Url {
				get {
					return null;
				}
			}

			public string Path {
				get {
					return "";
				}
			}

			public string Query {
				get {
					return "";
				}
			}

			public System.Collections.Generic.IReadOnlyDictionary<string, string> Headers { get; }

			public string ContentType {
				get {
					return "";
				}
			}

			public System.IO.Stream Body {
				get {
					return System.IO.Stream.Null;
				}
			}

			public System.Collections.Generic.IReadOnlyDictionary<string, string> PathVariables { get; } = new System.Collections.Generic.Dictionary<string, string>();

			/// <summary>
			/// Reads remoteEndPoint.Address straight away, so the endpoint must not be null.
			/// </summary>
			public SFTPRequest(IPEndPoint remoteEndPoint, string UserAgent) {
				this.remoteEndPoint = remoteEndPoint;
				Headers = new System.Collections.Generic.Dictionary<string, string>{
					["User-Agent"] = UserAgent,
					["X-Forwarded-For"] = remoteEndPoint.Address.ToString()
				};
			}
		}

		#endregion // Simple SFTP Request for Auth with TOTP
	}
}
