/*
 * Tests FileManagerPlugin on a temporary folder that each test instance fills with base/sub/a.txt
 * and an extra folder beside base. Load builds PluginMain with in-memory logger, config, login and
 * application classes, plus the host's FeatureManager and AuditLog, then runs Init and PostInit
 * and returns the web methods. Config hands back the same settings store on every load, so a
 * second Load in one test keeps the first load's settings, and tests change Settings directly
 * after loading. SFTP is tested by calling the plugin's handlers with hand-made Rebex event
 * arguments, downloads by a local HttpListener from Serve, and Dispose deletes the folder.
 */
using FileManagerPlugin;
using GSMyAdmin;
using GSMyAdmin.Authentication;
using Ionic.Zip;
using ModuleShared;
using Rebex.Net.Servers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // FileManagerPlugin loaded as the host loads it (constructor, Init, PostInit) on a folder each test makes;
    // the SFTP server stops at the Rebex stand-in's licence check, so its handlers are called as the server would call them
    public class FileManagerPluginTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh folder.
        /// </summary>
        private readonly string Dir = Directory.CreateTempSubdirectory("filemgr").FullName;
        private string Base => Path.Combine(Dir, "base");
        /// <summary>
        /// Prefix of the plugin's permission names, used for sessions given single permissions
        /// instead of the wildcard.
        /// </summary>
        private const string Perm = "FileManagerPlugin.FileManagerPermissions.";
        private readonly Log Logger = new Log();
        private readonly Config Configs = new Config();
        private readonly Auth Logins = new Auth();
        private readonly AuditLog Audit = new AuditLog();
        /// <summary>
        /// The real feature registry, so tests can ask it for what the plugin registered during
        /// load.
        /// </summary>
        private readonly FeatureManager Features = new FeatureManager();
        private PluginMain Plugin;
        private FileManagerSettingStore Settings => Configs.Store;

        public FileManagerPluginTests()
        {
            // Creating base/sub also creates base. The extra folder lies outside base and is
            // reachable only as the virtual directory Extra.
            Directory.CreateDirectory(At("sub"));
            Directory.CreateDirectory(Path.Combine(Dir, "extra"));
            File.WriteAllText(At("sub/a.txt"), "hello\nworld");
            File.WriteAllText(Path.Combine(Dir, "extra", "v.txt"), "virtual");
        }

        /// <summary>
        /// Recursive delete of everything the test made, including trash, archives and downloads.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);

        private string At(string Relative) => Path.Combine(Base, Relative);
        private string Read(string Relative) => File.ReadAllText(At(Relative));
        private static string B64(string Text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Text));
        private static string Text(string B64) => Encoding.UTF8.GetString(Convert.FromBase64String(B64));
        /// <summary>
        /// Lowercase hex, the form that both the MD5 web method and the md5sum shell command are
        /// compared against.
        /// </summary>
        private static string Md5(string Text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(Text)));

        /// <summary>
        /// The store is made only on the first call, so repeated loads in one test share settings.
        /// Each call builds a new PluginMain and replaces Plugin, which Shell binds to.
        /// </summary>
        private WebMethods Load()
        {
            if (Configs.Store == null)
            {
                Configs.Store = new FileManagerSettingStore();
                // Set before the plugin loads, which turns it into the Extra virtual directory.
                Configs.Store.FileManager.AdditionalVirtualDirectories["Extra"] = Path.Combine(Dir, "extra");
            }
            Plugin = new PluginMain(Logger, Configs, new PlatformInfo(), new RunningTasksManager(), new App { BaseDirectory = Base }, Features, Logins, new AMPInstanceInfo(), Audit);
            Plugin.Init(out var Methods);
            Plugin.PostInit();
            // Resets the session to the wildcard permission, replacing any single-permission
            // session a test set before reloading.
            AMPSession.Current = new AMPSession { Permissions = { "*" } };
            return (WebMethods)Methods;
        }

        private void MakeZip(string Relative, string Entry)
        {
            using var Zip = new ZipFile();
            Zip.AddEntry(Entry, "zipped");
            Zip.Save(At(Relative));
        }

        private static void Ok(ActionResult Result) => Assert.True(Result.Status, Result.Reason);
        private static Uri Url(string Path) => new Uri("http://127.0.0.1/fm/file/" + Path);

        /// <summary>
        /// Long actions return a RunningTask as their ActionResult; this waits up to 20 s and
        /// requires Completed.
        /// </summary>
        private static async Task Finished(ActionResult Result)
        {
            var Running = Assert.IsType<RunningTask>(Result);
            await Running.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(TaskState.Completed, Running.State);
        }

        [Fact]
        public void Load_RegistersFeaturesAndVirtualDirectories_SftpStopsAtLicence()
        {
            var Api = Load();
            // The plugin registers its methods object itself as the IWSTransferHandler feature.
            Assert.Same(Api, Features.RequestFeature<IWSTransferHandler>());
            var Vds = Features.RequestFeature<IVirtualDirectoryService>();
            Assert.Equal(Path.Combine(Dir, "extra"), Vds.Directories["Extra"].FullName);
            // BasePath ends up as the application's BaseDirectory.
            Assert.Equal(Base, Settings.FileManager.BasePath);
            Assert.Contains("Unable to start SFTP server.", Logger.Lines);
            Assert.Contains(Logger.Lines, l => l.Contains("Licence refused"));

            // the generated host key was saved and is used again on the next load
            var Fingerprint = Logger.Lines.Single(l => l.StartsWith("Using keypair"));
            // Cleared so the second load's lines can be checked on their own.
            Logger.Lines.Clear();
            Load();
            Assert.Equal(Fingerprint, Logger.Lines.Single(l => l.StartsWith("Using keypair")));
            Assert.DoesNotContain(Logger.Lines, l => l.Contains("generating new keypair"));
        }

        [Fact]
        public void VirtualDirectoryService_ResolvesInsideNamedFoldersOnly()
        {
            // Used on its own instance, without loading the plugin.
            var Vds = new VirtualDirectoryService();
            Vds.RegisterRange(new[] { KeyValuePair.Create("A", new DirectoryInfo(Base)) });
            Assert.Equal(At("sub/a.txt"), Vds.GetFile("A", "sub/a.txt").FullName);
            // Both a ../ step and an absolute path give null rather than an exception, as does an
            // unknown name below.
            Assert.Null(Vds.GetFile("A", "../x.txt"));
            Assert.Null(Vds.GetDirectory("A", "/etc"));
            Assert.Null(Vds.GetDirectory("B"));
            Vds.RemoveDirectory("A");
            Assert.Empty(Vds.Directories);
        }

        [Fact]
        public void GetDirectoryListing_VirtualDirectoriesExclusionsAndRestrictedExtensions()
        {
            var Api = Load();
            File.WriteAllText(At("sub/b.exe"), "x");
            // Entries print as a type letter (D for folders, F for files) before the name; the
            // root shows the virtual directory Extra beside sub.
            Assert.Equal(new[] { "DExtra", "Dsub" }, Api.GetDirectoryListing("").Select(l => l.ToString()));
            // __VDS__ followed by a name lists that virtual directory's contents.
            Assert.Equal("Fv.txt", Api.GetDirectoryListing("__VDS__Extra").Single().ToString());

            Ok(Api.ChangeExclusion("sub/a.txt", false, true));
            Assert.True(Api.GetDirectoryListing("sub").Single(l => l.Filename == "a.txt").IsExcludedFromBackups);

            // With restricted download extensions on, b.exe drops out of listings while a.txt
            // stays.
            Settings.Security.RestrictDownloadExtensions = true;
            Assert.DoesNotContain(Api.GetDirectoryListing("sub"), l => l.Filename == "b.exe");
            // In exclusive mode the root shows only the virtual directories.
            Features.RequestFeature<IVirtualDirectoryService>().ExclusiveMode = true;
            Assert.Equal("DExtra", Api.GetDirectoryListing("").Single().ToString());
        }

        [Fact]
        public async Task FileChunks_DownAndUp_AndMd5()
        {
            var Api = Load();
            // "hello\n" is 6 bytes, so the read at offset 6 starts at "world", and a length past
            // the end just stops at the end.
            Assert.Equal("world", Text(Api.GetFileChunk("sub/a.txt", 6, 100).Base64Data));
            Assert.Equal("hello\nworld", Text(Api.ReadFileChunk("sub/a.txt", 0).Result));
            // A missing file gives a failed result, not an exception.
            Assert.False(Api.ReadFileChunk("sub/none.txt", 0).Status);

            // With the last flag false, nothing reaches the target path; the call at offset 4, the
            // length of "one ", marked true, produces the whole file.
            Ok(await Api.WriteFileChunk("sub/up.txt", B64("one "), 0, false));
            Assert.False(File.Exists(At("sub/up.txt")));
            Ok(await Api.WriteFileChunk("sub/up.txt", B64("two"), 4, true));
            Assert.Equal("one two", Read("sub/up.txt"));

            // The base64 after the data-URL prefix is decoded; the second call, with false, adds
            // to the file rather than replacing it.
            Api.AppendFileChunk("sub/app.txt", "data:text/plain;base64," + B64("abc"), true);
            Api.AppendFileChunk("sub/app.txt", "data:text/plain;base64," + B64("def"), false);
            Assert.Equal("abcdef", Read("sub/app.txt"));

            Assert.Equal(Md5("one two"), Api.CalculateFileMD5Sum("sub/up.txt").Result);

            // reads of one file at the same time each get the bytes at their own offset
            var Big = Enumerable.Range(0, 16 * 65536).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(At("sub/big.bin"), Big);
            // 300 reads over block offsets 0 to 14, twenty per offset, run at once on pool
            // threads; each is expected to return exactly one 65536-byte block.
            var Reads = Enumerable.Range(0, 300).Select(i => Task.Run(() => (Offset: i % 15 * 65536, Data: Api.ReadFileChunk("sub/big.bin", i % 15 * 65536).Result)));
            foreach (var (Offset, Data) in await Task.WhenAll(Reads))
            {
                Assert.Equal(Big[Offset..(Offset + 65536)], Convert.FromBase64String(Data));
            }
        }

        [Fact]
        public void RenameFile_ExtensionChangeNeedsSettingOrPermission()
        {
            var Api = Load();
            // Keeping the extension is allowed under the wildcard session.
            Ok(Api.RenameFile("sub/a.txt", "b.txt"));
            // From here the session has only the rename permission, so the extension change
            // depends on AllowExtensionChange.
            AMPSession.Current = new AMPSession { Permissions = { Perm + "RenameFiles" } };
            Assert.Equal("Current security settings do not permit changing a files extension.", Api.RenameFile("sub/b.txt", "b.sh").Reason);
            Settings.Security.AllowExtensionChange = true;
            Ok(Api.RenameFile("sub/b.txt", "b.sh"));
            Assert.True(File.Exists(At("sub/b.sh")));
        }

        [Fact]
        public void FileAndDirectoryOperations_CopyTrashEmptyCreateRename()
        {
            var Api = Load();
            Ok(Api.CreateDirectory("made"));
            // CreateDirectory makes one level only: a missing parent fails.
            Assert.False(Api.CreateDirectory("none/deeper").Status);
            // The second argument is the target folder, and the file keeps its name there.
            Ok(Api.CopyFile("sub/a.txt", "made"));
            Ok(Api.RenameDirectory("made", "renamed"));
            Assert.Equal("hello\nworld", Read("renamed/a.txt"));

            // Trashing moves the file into .trash under the base, keeping its relative path.
            Ok(Api.TrashFile("sub/a.txt"));
            Assert.True(File.Exists(At(".trash/sub/a.txt")));
            // A second trash of the same path fails because the file is gone.
            Assert.False(Api.TrashFile("sub/a.txt").Status);
            Ok(Api.TrashDirectory("renamed"));
            Assert.True(Directory.Exists(At(".trash/renamed")));
            // EmptyTrash is given the trash folder and removes the folder itself.
            Ok(Api.EmptyTrash(".trash"));
            Assert.False(Directory.Exists(At(".trash")));
        }

        [Fact]
        public void Paths_OutsideBaseOrConfigFiles_AreRefused_VdsPathsReachVirtualDirectories()
        {
            var Api = Load();
            File.WriteAllText(At("AMPConfig.conf"), "x");
            // Paths that leave the base give null or a failed result rather than throwing.
            Assert.Null(Api.GetFile("../outside.txt"));
            Assert.Null(Api.GetFile(Base + "2/beside.txt")); // a sibling folder whose name begins with the base folder's
            Assert.Empty(Api.GetDirectoryListing(".."));
            Assert.False(Api.CreateDirectory("../made").Status);
            Assert.False(Api.RenameDirectory("sub", "../moved").Status);
            // An unknown virtual directory name gives null.
            Assert.Null(Api.GetFile("__VDS__Nope/v.txt"));
            Assert.Equal("virtual", File.ReadAllText(Api.GetFile("__VDS__Extra/v.txt").FullName));

            // The config file is reachable under the wildcard session and hidden with only
            // DownloadFiles.
            Assert.NotNull(Api.GetFile("AMPConfig.conf"));
            AMPSession.Current = new AMPSession { Permissions = { Perm + "DownloadFiles" } };
            Assert.Null(Api.GetFile("AMPConfig.conf"));
            Assert.Null(Api.GetFile("sub/instance.kvp"));
        }

        [Fact]
        public async Task Archives_CreateAndExtract_EntriesLeavingTheFolderRefused()
        {
            var Api = Load();
            // Runs as a task and leaves sub.zip beside the zipped folder.
            await Finished(Api.CreateArchive("sub"));
            Assert.True(File.Exists(At("sub.zip")));
            Directory.CreateDirectory(At("out"));
            // The folder's contents land directly in the target: sub's a.txt ends up at out/a.txt.
            await Finished(Api.ExtractArchive("sub.zip", "out"));
            Assert.Equal("hello\nworld", Read("out/a.txt"));

            // Extracted into sub, an entry named ../evil.txt would land in base. Instead the whole
            // task fails, and no evil.txt exists anywhere under Dir.
            MakeZip("sub/evil.zip", "../evil.txt");
            var Refused = Assert.IsType<RunningTask>(Api.ExtractArchive("sub/evil.zip", "sub"));
            await Refused.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(TaskState.Failed, Refused.State);
            Assert.Empty(Directory.GetFiles(Dir, "evil.txt", SearchOption.AllDirectories));

            // With archive operations off, the call is refused at once with a reason instead of
            // returning a task.
            Settings.Security.AllowArchiveOperations = false;
            Assert.Equal("Archive operations have been disabled on this server.", Api.ExtractArchive("sub.zip", "out").Reason);
        }

        [Fact]
        public async Task DownloadFileFromURL_FetchesFromPeer_RefusesExistingFile()
        {
            var Api = Load();
            // The address ends in files/mod.txt, so the download is saved under the name mod.txt.
            using var Peer = Serve("downloaded", out var Address);
            await Finished(Api.DownloadFileFromURL(new Uri(Address), "sub"));
            Assert.Equal("downloaded", Read("sub/mod.txt"));
            // Refused synchronously because mod.txt is already in the folder.
            Assert.Equal("A file with this name already exists.", Api.DownloadFileFromURL(new Uri(Address), "sub").Reason);
        }

        [Fact]
        public void DirectTransfers_GetAndSetFile_CheckPermissionAndExtension()
        {
            var Api = Load();
            var All = new AMPSession { Permissions = { "*" } };
            // The path after /fm/file/ is resolved under the base; a session with no permissions
            // gets null.
            Assert.Equal(At("sub/a.txt"), Api.GetFile(Url("sub/a.txt"), All).FullName);
            Assert.Null(Api.GetFile(Url("sub/a.txt"), new AMPSession()));

            Assert.True(Api.SetFile(Url("sub/new.txt"), All, new MemoryStream(Encoding.UTF8.GetBytes("direct"))));
            Assert.Equal("direct", Read("sub/new.txt"));
            Assert.True(Api.SetFile(Url("sub/a.txt"), All, new MemoryStream(Encoding.UTF8.GetBytes("hi"))));
            Assert.Equal("hi", Read("sub/a.txt")); // nothing of the longer file it replaced is left
            Settings.Security.RestrictUploadExtensions = true;
            // The .exe upload is refused by the extension rule; the following .txt upload is
            // refused only for lack of permission.
            Assert.False(Api.SetFile(Url("sub/new.exe"), All, new MemoryStream(new byte[1])));
            Assert.False(Api.SetFile(Url("sub/new.txt"), new AMPSession(), new MemoryStream(new byte[1])));
        }

        [Fact]
        public void Settings_HoneypotOff_ClearsBans()
        {
            Load();
            Logins.BanIP(IPAddress.Parse("127.0.0.9"));
            Settings.Security.HoneypotSFTPLogins = false;
            // Called by hand, as the host would on a change, with the setting's node name; turning
            // the honeypot off clears the IP bans.
            Settings.OnSettingModified("FileManagerPlugin.Security.HoneypotSFTPLogins", true, false);
            Assert.False(Logins.IsIPBanned(IPAddress.Parse("127.0.0.9")));
        }

        private static readonly IPEndPoint Client = new IPEndPoint(IPAddress.Loopback, 40000);

        // A login as the server hands it to the plugin's handler
        private static AuthenticationEventArgs Login(FTPAuthProvider Provider, string User, string Password)
        {
            var Args = new AuthenticationEventArgs(new ServerSession(Client, "SSH-2.0-Test"), User, Password);
            // The sender is null; the handler reports through the same args object, setting
            // Rejected, User and session messages.
            Provider.AuthenticateSFTP(null, Args);
            return Args;
        }

        [Fact]
        public void SftpLogin_BansHoneypotsAndRefusesBanned_SplitsTwoFactor_NeedsPermission()
        {
            var Provider = new FTPAuthProvider(Logins, Logger, Load(), Audit, Settings);
            // root counts as a honeypot name: the login is rejected, the IP banned and one audit
            // entry written.
            var Honeypot = Login(Provider, "root", "pw");
            Assert.True(Honeypot.Rejected);
            Assert.True(Logins.IsIPBanned(IPAddress.Loopback));
            Assert.Single(Audit.GetAuditLogEntries(null, 10));
            // The banned IP is then refused at connect time, before any login.
            var Connecting = new ConnectingEventArgs(IPAddress.Loopback);
            Provider.ClientConnecting(null, Connecting);
            Assert.False(Connecting.Accept);

            Logins.Token = "123456";
            // The code is taken from the end of the password: "pw123456" is the password "pw"
            // followed by the token 123456.
            var TwoFactor = Login(Provider, "alice", "pw123456");
            Assert.IsType<SFTPFileSystemProvider>(TwoFactor.User.FileSystem);
            var NoCode = Login(Provider, "alice", "pw");
            Assert.True(NoCode.Rejected);
            Assert.Contains("2FA Required", NoCode.Session.Messages.Single());

            Logins.Token = null;
            // BrowseFiles without the SFTP connect permission rejects the login and sets no user.
            Logins.Permissions = new List<string> { Perm + "BrowseFiles" };
            var NoSftp = Login(Provider, "alice", "pw");
            Assert.True(NoSftp.Rejected);
            Assert.Null(NoSftp.User);
        }

        [Fact]
        public void SftpFileSystem_ListReadWriteCreateRenameDelete_WithUserPermissions()
        {
            var Provider = new FTPAuthProvider(Logins, Logger, Load(), Audit, Settings);
            var Alice = Login(Provider, "alice", "pw");
            var Fs = Alice.User.FileSystem;

            // The SFTP root lists virtual directories under their __VDS__ names beside real
            // folders.
            Assert.Equal(new[] { "__VDS__Extra", "sub" }, Fs.GetItems("/").Select(i => i.Name));
            Assert.Equal("virtual", Encoding.UTF8.GetString(Fs.Read("/__VDS__Extra/v.txt", 0, 100)));
            Assert.Equal("world", Encoding.UTF8.GetString(Fs.Read("/sub/a.txt", 6, 100)));
            Fs.Write("/sub/up.txt", 0, Encoding.UTF8.GetBytes("via sftp"), false);
            // An empty write at offset 8 with the last flag true completes the upload, leaving the
            // first write's 8 bytes.
            Fs.Write("/sub/up.txt", 8, new byte[0], true);
            Assert.Equal("via sftp", Read("sub/up.txt"));
            Fs.CreateDirectory("/made");
            // Rename takes only a new name, so the item stays in its folder.
            Fs.Rename("/made", "renamed");
            Fs.Rename("/sub/up.txt", "up2.txt");
            // Deleting moves files to the trash (up2.txt shows up in .trash/sub) and works on
            // folders too.
            Fs.Delete("/sub/up2.txt");
            Fs.Delete("/renamed");
            Assert.Equal(new[] { "a.txt" }, Fs.GetItems("/sub").Select(i => i.Name));
            Assert.True(File.Exists(At(".trash/sub/up2.txt")));
            // Leaving the root throws UnauthorizedAccessException here, where the web methods give
            // null.
            Assert.Throws<UnauthorizedAccessException>(() => Fs.Read("/../outside.txt", 0, 10));

            // Bob may connect and browse but not delete, so Delete throws and a.txt stays.
            Logins.Permissions = new List<string> { Perm + "ConnectViaSFTP", Perm + "BrowseFiles" };
            var Bob = Login(Provider, "bob", "pw");
            Assert.Throws<UnauthorizedAccessException>(() => Bob.User.FileSystem.Delete("/sub/a.txt"));
            Assert.True(File.Exists(At("sub/a.txt")));
        }

        /// <summary>
        /// Runs one shell command as the SFTP server would. The plugin's Server_ShellCommand
        /// handler, bound by name, fills in the args' Action, which then runs with the arguments
        /// and a console at CurrentPath; the exit code and all written text are returned. Load must
        /// run first so Plugin is set.
        /// </summary>
        private (int Code, string Output) Shell(string Command, string CurrentPath, params string[] Args)
        {
            var Output = new StringWriter();
            // The wildcard context lets every command pass its permission checks.
            var Session = new ServerSession(Client, "SSH-2.0-Test") { Context = new AMPSession { Permissions = { "*" } } };
            var Args0 = new ShellCommandEventArgs(Session, Command, Output);
            var Handler = (EventHandler<ShellCommandEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<ShellCommandEventArgs>), Plugin, "Server_ShellCommand");
            Handler(null, Args0);
            return (Args0.Action(Args, new SshConsole(CurrentPath, Output)), Output.ToString());
        }

        [Fact]
        public void ShellCommands_Md5sumCatUnzipWgetClear()
        {
            Load();
            // Output is the hex sum, a tab and the file name.
            Assert.Equal((0, Md5("hello\nworld") + "\ta.txt\n"), Shell("md5sum", "/sub", "a.txt"));
            Assert.Equal((0, "hello\nworld\n"), Shell("cat", "/sub", "a.txt"));
            // Both a missing name and a missing file exit with 1 and a message.
            Assert.Equal((1, "Filename required.\n"), Shell("cat", "/sub"));
            Assert.Equal((1, "No such file.\n"), Shell("cat", "/sub", "none.txt"));

            MakeZip("sub/z.zip", "z.txt");
            // Extracts into the current folder, /sub.
            Assert.Equal(0, Shell("unzip", "/sub", "z.zip").Code);
            Assert.Equal("zipped", Read("sub/z.txt"));

            using var Peer = Serve("fetched", out var Address);
            // The fetched file is saved under the URL's last segment, mod.txt, in the current
            // folder.
            Assert.Equal(0, Shell("wget", "/sub", Address).Code);
            Assert.Equal("fetched", Read("sub/mod.txt"));
            // Writes the ANSI erase-screen and cursor-home sequences.
            Assert.Equal((0, "\u001b[2J\u001b[H"), Shell("clear", "/"));
        }

        // A small HTTP peer on 127.0.0.1 answering every request with Body
        private static HttpListener Serve(string Body, out string Address)
        {
            // A free port is found by binding to port 0 and releasing it. Another process can take
            // the port before HttpListener starts, so the start is retried; attempts 0 to 4 retry,
            // and a failure on the sixth is not caught.
            for (int Attempt = 0; ; Attempt++)
            {
                var Probe = new TcpListener(IPAddress.Loopback, 0);
                Probe.Start();
                Address = $"http://127.0.0.1:{((IPEndPoint)Probe.LocalEndpoint).Port}/";
                Probe.Stop();
                var Http = new HttpListener { Prefixes = { Address } };
                try { Http.Start(); }
                catch (HttpListenerException) when (Attempt < 5) { continue; }
                // Appended after the prefix is registered, so any path is served; the name gives
                // the downloads mod.txt.
                Address += "files/mod.txt";
                // Serves in the background until the caller disposes the listener, which makes the
                // pending GetContextAsync throw and ends the loop.
                Task.Run(async () =>
                {
                    while (Http.IsListening)
                    {
                        var Context = await Http.GetContextAsync();
                        Context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(Body));
                        Context.Response.Close();
                    }
                });
                return Http;
            }
        }

        /// <summary>
        /// Collects every level into one list under a lock, since the plugin may log from other
        /// threads; exceptions keep only their message.
        /// </summary>
        private class Log : ILogger
        {
            public readonly List<string> Lines = new List<string>();
            private void Add(string m) { lock (Lines) { Lines.Add(m); } }
            public void Debug(string m) => Add(m);
            public void Developer(string m) => Add(m);
            public void Info(string m) => Add(m);
            public void Notice(string m) => Add(m);
            public void Activity(string m) => Add(m);
            public void Warning(string m) => Add(m);
            public void Error(string m) => Add(m);
            public void ConsoleOutput(string m) => Add(m);
            public void WriteException(Exception ex) => Add(ex.Message);
        }

        // Keeps the one settings store in memory
        private class Config : IConfigSerializer
        {
            public FileManagerSettingStore Store;
            /// <summary>
            /// Returns the one Store for any name, so settings survive reloads, while Save does
            /// nothing.
            /// </summary>
            public T Load<T>(string Name = "", bool CreateIfMissing = true, T Existing = null) where T : SettingStore, new() => (T)(SettingStore)Store;
            public void Save(SettingStore Store, string Name = "") { }
        }

        // Users with the password "pw"; with Token set, that two-factor code is needed too
        private class Auth : HostAuthenticationProvider, IAuthenticationProvider
        {
            public string Token;
            public List<string> Permissions = new List<string> { "*" };

            /// <summary>
            /// new hides the base method, and because this class lists IAuthenticationProvider
            /// again, calls through that interface reach this one.
            /// </summary>
            public new Task<AuthenticationResultInfo> Authenticate(m.Http.IHttpRequest Request, string User, string Password, string Token, bool RememberMe)
            {
                // The token is checked first: with this.Token set, any other code gives
                // TwoFactorRequired even with the right password. Without a token, only "pw" is
                // allowed.
                var Result = this.Token != null && Token != this.Token ? AuthenticationResult.TwoFactorRequired : Password == "pw" ? AuthenticationResult.Allowed : AuthenticationResult.Denied;
                // Permissions is copied on each login, so changing the list later affects only
                // later logins.
                return Task.FromResult(new AuthenticationResultInfo { Result = Result, Permissions = Permissions.ToList(), Session = new AMPSession { Username = User, OriginRequest = Request } });
            }
        }

        /// <summary>
        /// Always Ready and installed, with BaseDirectory as the only value set; every action
        /// succeeds or does nothing, and Update returns no task.
        /// </summary>
        private class App : IApplicationWrapper
        {
            public string BaseDirectory { get; set; }
            public ApplicationState State => ApplicationState.Ready;
            public string ApplicationName => "Test";
            public string ModuleName => "Test";
            public ActionResult Start() => ActionResult.Success;
            public void Stop() { }
            public void Restart() { }
            public void Kill() { }
            public ActionResult Sleep() => ActionResult.Success;
            public RunningTask Update() => null;
            public bool IsGameServerInstalled() => true;
        }
    }
}
