/*
 * Tests the instance manager plugin's local and remote instance managers. Local tests write
 * instances.json in the current directory, build PluginMain, and take LocalInstanceManager from a
 * per-test FeatureManager. Its host command is swapped for a shell that waits on one input line,
 * so instances start and stop as real processes. Provision arguments and port usage come from the
 * attributes on InstanceTestConfig, found under the module name Tests. Remote tests point
 * RemoteInstanceManager at AmpPeer, an HttpListener on loopback that records every call and
 * answers by method name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using GSMyAdmin;
using GSMyAdmin.Authentication;
using InstanceManagerPlugin;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Settings of a stand-in part named "Tests" (this assembly), for provision arguments.</summary>
    public class InstanceTestConfig : SettingStore
    {
        /// <summary>
        /// Each ProvisionSetting field becomes one provision argument at
        /// Tests.InstanceNet.&lt;field&gt;. The attribute supplies the display name, field type,
        /// optional default and, for IP, an endpoint name and URI format.
        /// </summary>
        public class NetSettings : SettingSectionStore
        {
            [ProvisionSetting("IP Binding", "IPAddress", "0.0.0.0", "Game Server", "game://{0}")]
            public string IP = "0.0.0.0";
            /// <summary>
            /// ReservedPortRange(4) makes the port span four numbers, so 2400 is reported as
            /// 2400-2403 UDP. RelatedSetting points at the IP node.
            /// </summary>
            [ProvisionSetting("Game Port", "UDPPort", 2302), ReservedPortRange(4), RelatedSetting(nameof(IP))]
            public int Port = 2302;
            /// <summary>
            /// No default in the attribute, so the argument's default is the field value, 27015.
            /// </summary>
            [ProvisionSetting("Query Port", "TCPPort")]
            public int QueryPort = 27015;
            /// <summary>
            /// A JSON list of port requirements; an entry with Ref web is addressed as Ports.$web
            /// in SetPortUsage.
            /// </summary>
            [ProvisionSetting("Ports", "PortList", "[]")]
            public string Ports = "[]";
            /// <summary>
            /// Still listed, with IsObsoleted set, and reported as 9999 TCP until SetPortUsage is
            /// called.
            /// </summary>
            [Obsolete, ProvisionSetting("Old Port", "TCPPort", 9999)]
            public int OldPort = 9999;
        }
        public NetSettings InstanceNet = new NetSettings();
    }

    public class InstanceManagerPluginTests : IDisposable
    {
        /// <summary>
        /// Prefix of every provision node from NetSettings.
        /// </summary>
        const string Net = "Tests.InstanceNet.";
        /// <summary>
        /// Instance folders go here; instances.json itself is written to the current directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("instmgr").FullName;
        /// <summary>
        /// Every Reload registers a new LocalInstanceManager here, and lim is refreshed from it.
        /// </summary>
        readonly FeatureManager features = new FeatureManager();
        LocalInstanceManager lim;

        /// <summary>
        /// Permission enum for GetNodeName: the member name becomes the last node segment.
        /// </summary>
        enum Perm { Start }

        /// <summary>
        /// Keeps usages whose node is outside Tests. (a null name counts as outside, and the custom
        /// 7777 port stays) plus those under Tests.InstanceNet.; other Tests.* nodes are dropped.
        /// </summary>
        static bool Mine(PortUsage p) => !(p.ProvisionNodeName ?? "").StartsWith("Tests.") || p.ProvisionNodeName.StartsWith(Net);

        /// <summary>
        /// Serialises each argument as one instance record; with no arguments the file holds an
        /// empty array.
        /// </summary>
        LocalInstanceManager LoadPlugin(params object[] instances)
        {
            File.WriteAllText("instances.json", JsonConvert.SerializeObject(instances));
            return Reload();
        }

        LocalInstanceManager Reload()
        {
            // A fresh plugin on each call, so instances.json is read again and whatever earlier
            // calls saved is picked up.
            var plugin = new PluginMain(new ConsoleLogger(), new AuditLog(), new PlatformInfo(), new RunningTasksManager(), features, new HostAuthenticationProvider(), new AMPInstanceInfo());
            plugin.Init(out var api);
            // The plugin provides no web API object.
            Assert.Null(api);
            lim = features.RequestFeature<LocalInstanceManager>();
            // Instances run /bin/sh -c 'read line' with sh as $0. That blocks until a line arrives
            // or stdin closes, so a started instance stays running until stopped.
            lim.HostCommand = new[] { "/bin/sh", "-c", "read line", "sh" };
            return lim;
        }

        /// <summary>
        /// One instance of module Tests under dir/one, with optional deployment args. Single()
        /// throws if the file yields any other count.
        /// </summary>
        LocalAMPInstance LoadOne(Dictionary<string, string> args = null) =>
            LoadPlugin(new { InstanceName = "one", Module = "Tests", Path = Path.Combine(dir, "one"), Plugins = new string[0], DeploymentArgs = args }).Instances.Single();

        public void Dispose()
        {
            // Stops every instance synchronously before deleting instances.json and dir. lim is
            // null when no test loaded the plugin.
            foreach (var i in lim?.Instances ?? new List<LocalAMPInstance>()) { i.Stop().Wait(); }
            File.Delete("instances.json");
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PluginLoadRegistersTheLocalManager()
        {
            LoadPlugin();
            Assert.True(features.GetFeatureIsAvailable<LocalInstanceManager>());
            Assert.Empty(lim.Instances);
        }

        [Fact]
        public async Task LocalInstanceStartsSuspendsStopsAndUpgrades()
        {
            var one = LoadOne();
            Assert.True((await one.Start()).Status);
            Assert.True(lim.GetInstances().Single().Running);
            // Starting creates the instance folder.
            Assert.True(Directory.Exists(one.Path));

            // Suspending stops the instance and blocks Start, whose reason mentions 'suspended'.
            await one.Suspend();
            Assert.False(one.Running);
            var refused = await one.Start();
            Assert.False(refused.Status);
            Assert.Contains("suspended", refused.Reason);

            await one.Unsuspend();
            Assert.True((await one.Start()).Status);
            var task = new RunningTask();
            // The upgrade completes the given task and leaves the instance running.
            Assert.True((await lim.UpgradeInstance(one.InstanceID, true, task)).Status);
            Assert.Equal(TaskState.Completed, task.State);
            Assert.True(one.Running);
            Assert.True(await one.Stop());
            Assert.False(one.Running);
            // Stopping an instance that is already stopped returns false.
            Assert.False(await one.Stop());

            // After a reload the instance is unsuspended, has no previous version, and records the
            // entry assembly's version.
            var reloaded = Reload().Instances.Single();
            Assert.False(reloaded.Suspended);
            Assert.Null(reloaded.PreviousVersion);
            Assert.Equal(Assembly.GetEntryAssembly().GetName().Version, reloaded.AMPVersion);
            Assert.True((await reloaded.Upgrade()).Status);
            // Upgrade copies the current version into PreviousVersion.
            Assert.Equal(reloaded.AMPVersion, reloaded.PreviousVersion);
        }

        [Fact]
        public async Task DaemonAndFirewallRulesAreSaved()
        {
            var one = LoadOne();
            // The daemon flag and firewall rule changes are written to instances.json, as the
            // reload below shows.
            one.InstallDaemon();
            Assert.True((await one.ModifyCustomFirewallRule(one.InstanceID, 7777, 1, PortProtocol.UDP, "Extra", true)).Status);
            Assert.True((await one.ModifyCustomFirewallRule(one.InstanceID, 7778, 1, PortProtocol.TCP, "Gone", true)).Status);
            // Adding and then removing 7778 leaves only the 7777 rule.
            Assert.True((await one.ModifyCustomFirewallRule(one.InstanceID, 7778, 1, PortProtocol.TCP, "Gone", false)).Status);
            // An unknown instance id is refused.
            Assert.False((await lim.ModifyCustomFirewallRule(Guid.NewGuid(), 1, 1, PortProtocol.TCP, "", true)).Status);

            var saved = Reload().Instances.Single();
            Assert.True(saved.Daemon);
            Assert.Equal("7777 UDP", saved.CustomPorts.Single().ToString());
            // Uninstalling is saved too.
            saved.UninstallDaemon();
            Assert.False(Reload().Instances.Single().Daemon);
        }

        [Fact]
        public void ProvisionArgumentsComeFromSettingStores()
        {
            // Keeps only nodes under Tests.InstanceNet., keyed by field name, in declaration
            // order.
            var args = LoadPlugin().GetProvisionArguments("Tests").Where(a => a.Node.StartsWith(Net)).ToDictionary(a => a.Node.Substring(Net.Length));
            Assert.Equal(new[] { "IP", "Port", "QueryPort", "Ports", "OldPort" }, args.Keys);
            // The attribute's 2302 default, the range of 4, and the related node
            // Tests.InstanceNet.IP.
            Assert.Equal(("UDPPort", 2302, 4, Net + "IP"), (args["Port"].CustomFieldType, (int)args["Port"].DefaultValue, args["Port"].ValueRange, args["Port"].RelatedSetting));
            Assert.Equal(27015, args["QueryPort"].DefaultValue);
            Assert.True(args["OldPort"].IsObsoleted);
            Assert.Equal(("Game Server", "game://{0}"), (args["IP"].Endpoint, args["IP"].EndpointURI));
            // An unknown module name gives an empty list.
            Assert.Empty(lim.GetProvisionArguments("NoSuchPlugin"));
        }

        [Fact]
        public async Task PortUsageAndEndpointsComeFromDeploymentArgs()
        {
            var one = LoadOne(new Dictionary<string, string> { [Net + "IP"] = "127.0.0.1", [Net + "Port"] = "2400" });
            await one.ModifyCustomFirewallRule(one.InstanceID, 7777, 1, PortProtocol.UDP, "Extra", true);
            var ports = one.GetPortUsage().Where(Mine).ToList();
            // Provision ports come in declaration order, then custom firewall ports; Port spans
            // 2400-2403 because of its range of 4.
            Assert.Equal(new[] { "2400-2403 UDP", "27015 TCP", "9999 TCP", "7777 UDP" }, ports.Select(p => p.ToString()));
            // The game port is verified and carries the IP argument as its address, but the query
            // port is not verified.
            Assert.Equal((true, IPAddress.Loopback, Net + "Port"), (ports[0].Verified, ports[0].AssociatedAddress, ports[0].ProvisionNodeName));
            Assert.False(ports[1].Verified);

            var endpoint = one.ApplicationEndpoints.Single(e => e.DisplayName == "Game Server");
            Assert.Equal(("Game Server", "127.0.0.1:2400", "game://127.0.0.1:2400"), (endpoint.DisplayName, endpoint.Endpoint, endpoint.Uri));

            // Ports now lists a web requirement. SetPortUsage moves Port to 2500-2503 and web to
            // 8090, and 9999 no longer appears.
            one.DeploymentArgs[Net + "Ports"] = JsonConvert.SerializeObject(new[] { new PortRequirement { Ref = "web", Name = "Web", Port = 8081 } });
            one.SetPortUsage(new Dictionary<string, int> { [Net + "Port"] = 2500, [Net + "Ports.$web"] = 8090 });
            Assert.Equal(new[] { "2500-2503 UDP", "27015 TCP", "7777 UDP", "8090 TCP" }, one.GetPortUsage().Where(Mine).Select(p => p.ToString()));
        }

        [Fact]
        public void ResolvedPathFollowsSymbolicLinks()
        {
            Directory.CreateDirectory(Path.Combine(dir, "real"));
            File.CreateSymbolicLink(Path.Combine(dir, "link"), Path.Combine(dir, "real"));
            var one = LoadPlugin(new { InstanceName = "one", Module = "Tests", Path = Path.Combine(dir, "link") }).Instances.Single();
            // ResolvedPath gives the target folder of the symbolic link.
            Assert.Equal(Path.Combine(dir, "real"), one.ResolvedPath);
        }

        [Fact]
        public void SummariesPortUsagesAndPermissionNodes()
        {
            var one = LoadOne();
            one.FriendlyName = "First";
            // CreateFrom copies the id, name and running flag. UpdateFrom refreshes the existing
            // summary in place, so the same object comes back with the new name.
            var summary = InstanceSummary.CreateFrom(one);
            Assert.Equal((one.InstanceID, "First", false), (summary.InstanceID, summary.FriendlyName, summary.Running));
            one.FriendlyName = "Renamed";
            var updated = InstanceSummary.UpdateFrom(lim.Instances, new[] { summary }).Single();
            Assert.Same(summary, updated);
            Assert.Equal("Renamed", updated.FriendlyName);

            var a = new PortUsage { PortNumber = 80, Protocol = PortProtocol.TCP, Description = "a" };
            // PortUsage equality compares port and protocol, ignoring the description.
            Assert.True(a == new PortUsage { PortNumber = 80, Protocol = PortProtocol.TCP, Description = "b" });
            Assert.True(a != new PortUsage { PortNumber = 80, Protocol = PortProtocol.UDP });
            Assert.Equal("80 TCP", a.ToString());

            // Nodes are Instances.<id>.<enum member>. A session holding Instances.<id>.* is
            // allowed; an empty session is not.
            Assert.Equal($"Instances.{one.InstanceID}.Start", one.GetNodeName(Perm.Start));
            var session = new AMPSession { Permissions = new List<string> { $"Instances.{one.InstanceID}.*" } };
            Assert.True(one.SessionHasPermissionTo(Perm.Start, session));
            Assert.False(summary.SessionHasPermissionTo(Perm.Start, new AMPSession()));
        }

        /// <summary>Answers the remote AMP API on 127.0.0.1: the method name (last path segment) picks the answer; a null answer is a 500.</summary>
        sealed class AmpPeer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Method name mapped to a builder that takes the request body. Unlisted methods get
            /// {Status: true}; a null answer is sent as JSON null with status 500.
            /// </summary>
            public readonly Dictionary<string, Func<JObject, object>> Answers = new Dictionary<string, Func<JObject, object>>();
            /// <summary>
            /// Path, JSON body and headers of every request; the list is locked because the
            /// listener loop runs on another thread.
            /// </summary>
            public readonly List<(string Path, JObject Body, NameValueCollection Headers)> Calls = new List<(string, JObject, NameValueCollection)>();
            /// <summary>
            /// Picked once per peer from FreePort and then claimed by the listener.
            /// </summary>
            public readonly Uri Uri = new Uri($"http://127.0.0.1:{FreePort()}/");

            /// <summary>
            /// Binds TCP port 0 for an unused number, then stops. The tests also use it for an
            /// address where nothing listens.
            /// </summary>
            public static int FreePort()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                return port;
            }

            public AmpPeer()
            {
                listener.Prefixes.Add(Uri.ToString());
                listener.Start();
                // Serves one request at a time in a discarded task, until Dispose closes the
                // listener and GetContextAsync fails.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        var ctx = await listener.GetContextAsync();
                        // Every request body must be JSON; JObject.Parse throws on an empty body.
                        var body = JObject.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                        var path = ctx.Request.Url.AbsolutePath;
                        lock (Calls) { Calls.Add((path, body, ctx.Request.Headers)); }
                        // The last path segment picks the answer, e.g. …/API/Core/GetStatus uses
                        // GetStatus.
                        var answer = Answers.TryGetValue(path.Split('/').Last(), out var f) ? f(body) : new { Status = true };
                        ctx.Response.StatusCode = answer == null ? 500 : 200;
                        // Disposing the writer flushes and closes the output stream, which ends
                        // the response.
                        using (var w = new StreamWriter(ctx.Response.OutputStream)) { w.Write(JsonConvert.SerializeObject(answer)); }
                    }
                });
            }

            /// <summary>
            /// Body of the latest call whose path ends in /method; throws if there is none.
            /// </summary>
            public JObject Last(string method) { lock (Calls) { return Calls.Last(c => c.Path.EndsWith("/" + method)).Body; } }
            public void Dispose() => listener.Close();
        }

        /// <summary>
        /// Ids of the two remote instances the peer lists, shared by every test in the class.
        /// </summary>
        static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();

        AmpPeer Peer()
        {
            var peer = new AmpPeer();
            // Only the password 'right' logs in, with session token tok; any other gets result 1
            // and no session.
            peer.Answers["Login"] = b => (string)b["password"] == "right" ? new { success = true, result = 0, sessionID = "tok" } : new { success = false, result = 1, sessionID = (string)null };
            peer.Answers["GetTargetInfo"] = b => new { PlatformInfo = new { OS = SupportedOS.Linux }, IPAddressList = new[] { "127.0.0.1" } };
            peer.Answers["GetInstances"] = b => new[] { new { InstanceID = A, InstanceName = "a" }, new { InstanceID = B, InstanceName = "b" } };
            return peer;
        }

        [Fact]
        public async Task RemoteLoginSucceedsOrIsRefusedOrUnreachable()
        {
            LoadPlugin();
            using var peer = Peer();
            var rim = new RemoteInstanceManager(new ConsoleLogger(), new RunningTasksManager(), "peer", peer.Uri);
            var refused = await rim.Login("admin", "wrong");
            // The reason joins a fixed prefix with 'Denied', the text shown for result 1.
            Assert.Equal((false, "The remote server rejected the login credentials: Denied"), (refused.Status, refused.Reason));
            Assert.False(rim.IsLoggedIn);
            Assert.True((await rim.Login("admin", "right")).Status);
            // A successful login also fetches target info and the instance list.
            Assert.Equal((true, SupportedOS.Linux, "127.0.0.1"), (rim.IsLoggedIn, rim.Platform.OS, rim.AvailableIPAddresses.Single()));
            Assert.Equal(new[] { "a", "b" }, rim.Instances.Select(i => i.InstanceName));

            // FreePort leaves no listener on the port, so the connection fails.
            var gone = new RemoteInstanceManager(new ConsoleLogger(), new RunningTasksManager(), "gone", new Uri($"http://127.0.0.1:{AmpPeer.FreePort()}/"));
            var unreachable = await gone.Login("admin", "right");
            Assert.False(unreachable.Status);
            Assert.StartsWith("Could not connect to the remote instance at", unreachable.Reason);
        }

        [Fact]
        public async Task RemoteInstancesAreListedRefreshedAndDriven()
        {
            LoadPlugin();
            using var peer = Peer();
            var rim = new RemoteInstanceManager(new ConsoleLogger(), new RunningTasksManager(), "peer", peer.Uri);
            await rim.Login("admin", "right");
            var a = rim.Instances.First();
            var changed = new List<AMPInstanceBase>();
            rim.InstanceStateChanged += (s, e) => changed.Add(e.Instance);

            // The peer now lists only a, running. Refreshing drops b, updates the same a object
            // and raises InstanceStateChanged once, for a.
            peer.Answers["GetInstances"] = b => new[] { new { InstanceID = A, InstanceName = "a" } };
            peer.Answers["GetInstanceStatuses"] = b => new[] { new { InstanceID = A, Running = true } };
            Assert.True((await rim.RefreshInstanceStatuses()).Result);
            Assert.Equal((true, 1), (a.Running, rim.Instances.Count));
            Assert.Same(a, changed.Single());

            Assert.True((await a.Start()).Status);
            Assert.True(await a.Stop());
            Assert.True((await a.Upgrade()).Status);
            await a.Suspend();
            // Suspend sends Suspended true through SetInstanceSuspended.
            Assert.True((bool)peer.Last("SetInstanceSuspended")["Suspended"]);
            Assert.True(await rim.RemoveInstance(A));
            foreach (var m in new[] { "StartInstance", "StopInstance", "UpgradeInstance", "DeleteInstance" })
            {
                // Each call carries the instance id as InstanceName and the token from login as
                // SESSIONID.
                Assert.Equal((A.ToString(), "tok"), ((string)peer.Last(m)["InstanceName"], (string)peer.Last(m)["SESSIONID"]));
            }

            Assert.True((await rim.SetInstanceConfig("a", "Node.X", "1")).Status);
            Assert.Equal("1", (string)peer.Last("SetInstanceConfig")["Value"]);
            Assert.True((await rim.HandoutInstanceConfigs("Tests", "Node.X", new List<string> { "1", "2" })).Status);
            Assert.True((await rim.ExtractToAllInstances("backup.zip")).Status);
            // Extraction targets each instance as __VDS__<instance name>/, here __VDS__a/.
            Assert.Equal("__VDS__a/", (string)peer.Last("ExtractArchive")["DestinationPath"]);
            a.FriendlyName = "Renamed";
            Assert.True((await rim.ReconfigureInstance(a)).Status);
            Assert.Equal("Renamed", (string)peer.Last("UpdateInstanceInfo")["FriendlyName"]);
            Assert.True((await rim.UpdateInstancePortMappings(A, new Dictionary<string, int> { ["X.Port"] = 2500 })).Status);
            // The port map is sent as PortMappings keyed by node name.
            Assert.Equal(2500, (int)peer.Last("SetInstanceNetworkInfo")["PortMappings"]["X.Port"]);

            peer.Answers["GetInstanceNetworkInfo"] = b => new[] { new { PortNumber = 2500, Protocol = PortProtocol.UDP } };
            peer.Answers["GetApplicationEndpoints"] = b => new[] { new { DisplayName = "Game", Endpoint = "host:2500" } };
            // The remote instance's port usage comes from the peer's GetInstanceNetworkInfo
            // answer.
            Assert.Equal("2500 UDP", a.GetPortUsage().Single().ToString());
            Assert.Equal("host:2500", (await rim.GetApplicationEndpoints(A)).Single().Endpoint);
        }

        [Fact]
        public async Task RemoteInstanceRequestsAreForwardedOrUnavailable()
        {
            LoadPlugin();
            using var peer = Peer();
            var rim = new RemoteInstanceManager(new ConsoleLogger(), new RunningTasksManager(), "peer", peer.Uri);
            await rim.Login("admin", "right");
            // Echoes the body's n as State, so the forwarded body can be checked.
            peer.Answers["GetStatus"] = b => new { State = (int)b["n"] };
            var headers = new Dictionary<string, string> { ["X-AMP-Scheme"] = "https" };
            // The request goes to /API/ADSModule/Servers/<id>/<path>, with the caller's address as
            // X-Forwarded-For, the id as X-AMP-Origin and the extra headers passed on. The
            // answer's raw JSON text is returned in Data.
            var answer = await rim.MakeInstanceRequest(A, "API/Core/GetStatus", "10.0.0.9", headers, new JObject { ["n"] = 20 });
            Assert.Equal("{\"State\":20}", answer.Data);
            var call = peer.Calls.Last();
            Assert.Equal($"/API/ADSModule/Servers/{A}/API/Core/GetStatus", call.Path);
            Assert.Equal(("10.0.0.9", A.ToString(), "https"), (call.Headers["X-Forwarded-For"], call.Headers["X-AMP-Origin"], call.Headers["X-AMP-Scheme"]));

            // A null answer makes the peer return 500, which comes back as an error body titled
            // 'Instance Unavailable'.
            peer.Answers["GetStatus"] = b => null;
            var unavailable = await rim.MakeInstanceRequest(A, "API/Core/GetStatus", "10.0.0.9", headers, new JObject());
            Assert.Equal("Instance Unavailable", (string)JObject.Parse(unavailable.Data)["Title"]);
        }
    }
}
