// Stand-in for the AMP host program: loads a module and its plugins, hands them the host services and takes typed commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GSMyAdmin;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AMPHost
{
    public static class Program
    {
        static readonly ILogger log = new ConsoleLogger();
        static readonly IConfigSerializer config = new JsonConfigSerializer();
        static readonly RunningTasksManager tasks = new RunningTasksManager();
        static readonly FeatureManager features = new FeatureManager();
        static readonly List<object> services = new List<object> { log, config, new PlatformInfo(), tasks, features, new AuditLog(), new GSMyAdmin.Authentication.HostAuthenticationProvider(), new AMPInstanceInfo() };
        static readonly List<object> parts = new List<object>();
        static readonly List<WebMethodsBase> apis = new List<WebMethodsBase>();
        static readonly List<SettingStore> stores = new List<SettingStore>();
        static readonly AMPSession session = new AMPSession { Username = "admin", Source = "AMPHost", Permissions = new List<string> { "*" } };
        static IApplicationWrapper app;

        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: AMPHost <Module> [<Plugin> ...]   (run in the instance's folder)");
                return 1;
            }

            features.RegisterFeature(new steamcmdplugin.Steamcmdhelper(log, tasks));

            var module = (AppModule)Construct(args[0], "ModuleMain");
            module.Init(out app, out var moduleApi);
            services.Add(app);
            apis.Add(moduleApi);
            stores.AddRange(module.SettingStores);
            foreach (var name in args.Skip(1))
            {
                var plugin = (AMPPlugin)Construct(name, "PluginMain");
                plugin.Init(out var pluginApi);
                apis.Add(pluginApi);
                stores.AddRange(plugin.SettingStores);
            }

            if (app is AppServerBase server)
            {
                server.ConsoleEntryAdded += (s, e) => Console.WriteLine($"[{e.Source}] {e.Contents}");
                server.StateChanged += (s, e) => Console.WriteLine($"State: {app.State}");
            }

            module.PostInit();
            foreach (var plugin in parts.OfType<AMPPlugin>())
            {
                plugin.PostInit();
            }

            using var timer = new Timer(_ => {
                foreach (var part in parts.OfType<IUpdateInterval>())
                {
                    part.Tick(part, EventArgs.Empty);
                }
            }, null, 60000, 60000);

            Console.WriteLine($"{app.ModuleName} loaded ({app.ApplicationName}, {app.State}). Commands: start, stop, restart, kill, update, sleep, console <text>, users, api <Method> <json>, set <Node> <value>, action <name>, feature <Type>.<Method> <json>, remote <name> <url>, quit");
            string line;
            while ((line = await Console.In.ReadLineAsync()) != null && line.Trim() != "quit")
            {
                try
                {
                    await Run(line.Trim());
                }
                catch (Exception ex)
                {
                    var inner = ex is TargetInvocationException ? ex.InnerException : ex;
                    Console.WriteLine($"Error: {inner.GetType().Name}: {inner.Message}");
                }
            }
            if (app.State != ApplicationState.Offline)
            {
                app.Kill();
            }
            return 0;
        }

        static object Construct(string assemblyName, string typeName)
        {
            var type = Assembly.Load(new AssemblyName(assemblyName)).GetTypes().First(t => t.Name == typeName && !t.IsAbstract);
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var part = ctor.Invoke(ctor.GetParameters().Select(p => services.FirstOrDefault(p.ParameterType.IsInstanceOfType)).ToArray());
            parts.Add(part);
            return part;
        }

        static async Task Run(string line)
        {
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => words.Length > i ? words[i] : "";
            var rest = line.Substring(Arg(0).Length).Trim();
            switch (Arg(0))
            {
                case "": break;
                case "start": Print(app.Start()); break;
                case "stop": app.Stop(); break;
                case "restart": app.Restart(); break;
                case "kill": app.Kill(); break;
                case "sleep": Print(app.Sleep()); break;
                case "update":
                    var task = app.Update();
                    task.Ended += (s, e) => Console.WriteLine($"Update {task.State} {task.Reason}");
                    break;
                case "console": ((IHasWriteableConsole)app).WriteLine(rest); break;
                case "users": Print(((IHasSimpleUserList)app).Users); break;
                case "api":
                    var api = apis.SelectMany(a => a.GetType().GetMethods().Where(m => m.Name == Arg(1) && m.GetCustomAttribute<JSONMethodAttribute>() != null).Select(m => (a, m))).First();
                    Print(await Call(api.a, api.m, Arg(2)));
                    break;
                case "feature":
                    var names = Arg(1).Split('.');
                    var feature = features.Features.First(f => f.Key.Name == names[0] || f.Value.GetType().Name == names[0]).Value;
                    Print(await Call(feature, feature.GetType().GetMethods().First(m => m.Name == names[1]), Arg(2)));
                    break;
                case "set": Set(Arg(1), Arg(2)); break;
                case "remote": features.RegisterFeature(new InstanceManagerPlugin.RemoteInstanceManager(log, tasks, Arg(1), new Uri(Arg(2)))); break;
                case "action":
                    var actions = parts.Concat(apis).Append(app).OfType<ICustomUserActions>().SelectMany(a => a.CustomActions);
                    ((IHasWriteableConsole)app).WriteLine(actions.First(a => a.Key == rest).Value);
                    break;
                default: Console.WriteLine($"Unknown command: {Arg(0)}"); break;
            }
        }

        /// <summary>Calls a method with the JSON object's members as its named arguments, as an API call of the host's one user, who has all permissions.</summary>
        static async Task<object> Call(object target, MethodInfo method, string json)
        {
            AMPSession.Current = session;
            var args = JObject.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var values = method.GetParameters().Select(p => args.TryGetValue(p.Name, StringComparison.OrdinalIgnoreCase, out var v) ? v.ToObject(p.ParameterType)
                : p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
            var result = method.Invoke(target, values.ToArray());
            if (result is Task task)
            {
                await task;
                result = method.ReturnType.GetProperty("Result")?.GetValue(task);
            }
            return result;
        }

        static void Set(string node, string value)
        {
            var path = node.Split('.', 3);
            if (path[0] == "Meta")
            {
                var provider = parts.OfType<IDynamicSettingsProvider>().First(p => p.GetType().Assembly.GetName().Name == path[1]);
                provider.Backing[path[2]] = value;
                provider.SaveChanges(path[2], value);
                return;
            }

            var store = stores.First(s => s.GetType().Assembly.GetName().Name == path[0] && s.GetType().GetField(path[1]) != null);
            var section = store.GetType().GetField(path[1]).GetValue(store);
            var field = section.GetType().GetField(path[2]);
            var old = field.GetValue(section);
            var parsed = field.FieldType == typeof(string) ? value : Parse(value, field.FieldType);
            field.SetValue(section, parsed);
            store.OnSettingModified(node, old, parsed);
            config.Save(store);
            Console.WriteLine($"{node} = {JsonConvert.SerializeObject(parsed, JsonConfigSerializer.Settings)}");
        }

        static object Parse(string value, Type type)
        {
            var serializer = JsonSerializer.Create(JsonConfigSerializer.Settings);
            try { return JToken.Parse(value).ToObject(type, serializer); }
            catch (JsonReaderException) { return new JValue(value).ToObject(type, serializer); }
        }

        static void Print(object result)
        {
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
        }
    }
}
