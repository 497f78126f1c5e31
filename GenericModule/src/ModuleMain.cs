/*
 * Hosts a configurable application module: the constructor loads the module settings, moves legacy
 * port fields into the port list, drops update steps meant for other platforms, and reads two JSON
 * manifests from the working directory. One manifest describes the dynamic settings, the other the
 * external config files they map into. Init must run before anything that touches app, and
 * PostInit then attaches the SteamCMD helper and update provider. SaveChanges persists settings
 * and rewrites every listed config file, either by merging values into an existing file in its own
 * format or by generating it from subsections. ImportMetaconfigs goes the other way, reading
 * values back out of those files into the settings store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using Newtonsoft.Json.Linq;
using ModuleShared;
using steamcmdplugin;
using System.Threading.Tasks;

namespace GenericModule
{
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule, IDynamicSettingsProvider
    {
		public readonly ILogger log;
		public readonly IConfigSerializer config;
		public readonly IPlatformInfo platform;
		public readonly IRunningTasksManager taskManager;

		private readonly IFeatureManager features;
		/// <summary>
		/// Stays null until Init, so PostInit, ReloadConfig, SaveChanges, WriteMetaconfigs and
		/// ImportMetaconfigs all require Init to have run first.
		/// </summary>
		internal GenericApp app = null;
		/// <summary>
		/// ReloadConfig passes this object to Load and ignores the return value, so the field keeps
		/// the same reference across reloads.
		/// </summary>
		public GenericModuleConfig settings = null;

		/// <summary>
		/// Assigned only in PostInit when a SteamCMD update source survives platform filtering;
		/// otherwise it stays null.
		/// </summary>
		public steamcmdplugin.Steamcmdhelper steam;

		/// <summary>
		/// Both manifest names are relative, so they are looked up in the process's current
		/// directory.
		/// </summary>
		private const string SettingsManifest = "configmanifest.json";
		private const string MetaConfigManifest = "metaconfig.json";

		/// <summary>
		/// Never null after construction: empty when the manifest is absent, and on a read failure
		/// it keeps whatever was already deserialized.
		/// </summary>
		public IEnumerable<DynamicSettingSpec> DynamicSettingSpecs { get; private set; }
		public IEnumerable<MetaConfigFile> MetaConfigFiles { get; private set; }

		/// <summary>
		/// Re-reads settings.App.AppSettings on every access, so writes through Backing land
		/// directly in the persisted settings dictionary.
		/// </summary>
		public IDictionary<string, string> Backing { get => settings.App.AppSettings; }

		/// <summary>
		/// The task from SetupHandlers is not awaited, so this returns before handler setup
		/// finishes.
		/// </summary>
		internal void ReloadConfig()
		{
			config.Load<GenericModuleConfig>("", true, settings);
			app.SetupHandlers().ConfigureAwait(false);
		}

		public override bool HasFrontendContent { get; } = true;

		public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo platform, IRunningTasksManager taskManager, IFeatureManager features, IAMPInstanceInfo info) {
			this.log = log;
			this.platform = platform;
			this.taskManager = taskManager;
			this.features = features;
			this.config = config;

			// Load is given null here, unlike ReloadConfig, which passes the existing settings
			// object.
			settings = config.Load<GenericModuleConfig>("", true, null);
			//Fix up any legacy port files

			MigrateLegacyPorts(settings);

			// HasFlag keeps a step only when all bits of the current OS (and architecture) are set
			// in its flags. A step tagged with several platforms therefore survives on each of
			// them.
			if (settings.App.UpdateSources.Any())
			{
				settings.App.UpdateSources.RemoveAll(s => !s.UpdateSourcePlatform.HasFlag(platform.OS));
				settings.App.UpdateSources.RemoveAll(s => !s.UpdateSourceArch.HasFlag(platform.SystemType));
			}
			if (settings.App.PreStartStages.Any())
			{
				settings.App.PreStartStages.RemoveAll(s => !s.UpdateSourcePlatform.HasFlag(platform.OS));
				settings.App.PreStartStages.RemoveAll(s => !s.UpdateSourceArch.HasFlag(platform.SystemType));
			}

			if (File.Exists(SettingsManifest))
			{
				try
				{
					// A manifest whose content is the JSON literal null makes the foreach throw;
					// the catch below then replaces the null with an empty list.
					DynamicSettingSpecs = JsonConvert.DeserializeObject<List<DynamicSettingSpec>>(File.ReadAllText(SettingsManifest));
					foreach (DynamicSettingSpec spec in DynamicSettingSpecs)
					{
						// A default is applied only while the key is missing, so stored values are
						// never overwritten. Generated defaults such as a new GUID are produced
						// only on that first fill.
						if (!Backing.ContainsKey(spec.FieldName) && spec.DefaultValue != null)
							Backing[spec.FieldName] = GetDefaultValue(spec.DefaultValue);
						// A checkbox with a null or empty EnumValues gets exactly two entries; the
						// ??= covers null, and an existing empty dictionary is filled in place.
						if (spec.InputType == "checkbox")
						{
							if (spec.EnumValues == null || !spec.EnumValues.Any())
							{
								spec.EnumValues ??= new Dictionary<string, string>();
								spec.EnumValues.Add("True", "True");
								spec.EnumValues.Add("False", "False");
							}
						}
						// Merge and import look specs up by ParamFieldName, so this makes the
						// field name double as the key inside external files when none is given.
						if (string.IsNullOrEmpty(spec.ParamFieldName) && !string.IsNullOrEmpty(spec.FieldName))
							spec.ParamFieldName = spec.FieldName;
						// Special is templated once here at load, so later readers such as
						// GetTokenTypedValue see the resolved text.
						if (!string.IsNullOrWhiteSpace(spec.Special))
							spec.Special = settings.App.GetTemplatedValue(spec.Special, platform.OS);
					}

					// An empty stored $MaxUsers is filled from MaxUsers; otherwise the stored
					// string wins and is coerced into MaxUsers. This only runs when the settings
					// manifest exists and parsed.
					if (Backing.ContainsKey("$MaxUsers"))
					{
						if (string.IsNullOrWhiteSpace(Backing["$MaxUsers"]))
							Backing["$MaxUsers"] = settings.App.MaxUsers.ToString();
						else
							settings.App.MaxUsers = Backing["$MaxUsers"].CoerceInto<int>();
					}
				}
				catch (Exception e)
				{
					log.Error((FormattableString)$"unable to read settings manifest file.");
					log.WriteException(e);
					// If deserialization itself threw, the property is still null and becomes
					// empty; if a later spec threw, earlier specs keep their processed changes.
					DynamicSettingSpecs ??= Enumerable.Empty<DynamicSettingSpec>();
				}
			}
			else
			{
				DynamicSettingSpecs = Enumerable.Empty<DynamicSettingSpec>();
			}

			if (File.Exists(MetaConfigManifest))
			{
				try
				{
					MetaConfigFiles = JsonConvert.DeserializeObject<List<MetaConfigFile>>(File.ReadAllText(MetaConfigManifest));
					foreach (var fileInfo in MetaConfigFiles)
					{
						// For "auto" types, the extension decides the type: "Game.ini" gives
						// "ini", "server.properties" gives "kvp", "x.json" gives "jsonkvp", and
						// anything else becomes the bare extension, such as "yaml".
						string ext = Path.GetExtension(fileInfo.ConfigFile).ToLower();
						if (fileInfo.ConfigType == "auto")
						{
							fileInfo.ConfigType = ext switch
							{
								".json" => "jsonkvp",
								".properties" => "kvp",
								".ini" => "ini",
								_ => ext.TrimStart('.')
							};
						}
					}
					// Extensions come only from importable files, keep their leading dot and
					// original case, and Distinct compares case-sensitively, so ".INI" and ".ini"
					// both remain.
					settings.Meta.ImportableExtensions.Clear();
					settings.Meta.ImportableExtensions = MetaConfigFiles.Where(f => f.Importable).Select(f => Path.GetExtension(f.ConfigFile)).Distinct().ToList();
				}
				catch (Exception e)
				{
					log.Error((FormattableString)$"unable to read meta config manifest file.");
					log.WriteException(e);
					MetaConfigFiles ??= Enumerable.Empty<MetaConfigFile>();
				}
			}
			else
			{
				MetaConfigFiles = Enumerable.Empty<MetaConfigFile>();
			}

			//Create some basic required directories, because some of the calls below might need them...
			if (!Directory.Exists(settings.App.BaseDirectory))
				Directory.CreateDirectory(settings.App.BaseDirectory);
			if (!Directory.Exists(settings.App.RootDir))
				Directory.CreateDirectory(settings.App.RootDir);
			// The external IP lookup runs on the thread pool and is not awaited, so construction
			// finishes without waiting for it.
			Task.Run(settings.App.TryGetExternalIP);
		}

		/// <summary>
		/// The pattern need not span the whole string: "pw{{newGuid()}}" returns only the GUID, and
		/// surrounding text is dropped. An unknown function name such as "{{foo(1)}}" returns the
		/// input unchanged.
		/// </summary>
		private string GetDefaultValue(string defaultValue)
		{
			//  {{newGuid()}}   {{randomDigits(8)}}
			if (defaultValue.Match(@"{{(\w+)\((.*?)\)}}", out var match))
			{
				// The name is compared lowercased, so "{{RandomDigits(6)}}" and
				// "{{randomdigits(6)}}" both yield six digits.
				return match.Groups[1].Value.ToLowerInvariant() switch
				{
					"newguid" => Guid.NewGuid().ToString(),
					"randomdigits" => RandomDigits(match.Groups[2].Success ? match.Groups[2].Value.CoerceInto<int>() : 8),
					_ => defaultValue,
				};
			}
			return defaultValue;
		}

		/// <summary>
		/// Builds the string one digit at a time from a cryptographic random source; a zero or
		/// negative count returns an empty string.
		/// </summary>
		private string RandomDigits(int numberOfDigits)
		{
			using RandomNumberGenerator r = RandomNumberGenerator.Create();
			byte[] buffer = new byte[1];
			string result = "";
			for (int i = 0; i < numberOfDigits; i++)
			{
				// Bytes 250 to 255 are rejected so that 0 to 249 map evenly onto 0 to 9, with 25
				// values each. For example, byte 137 yields digit 7.
				do
					r.GetBytes(buffer);
				while (buffer[0] >= 250);
				result += (buffer[0] % 10).ToString();
			}
			return result;
		}

		/// <summary>
		/// Each non-zero legacy port field is copied into Ports under a Ref equal to its property
		/// name, then zeroed. A later run therefore migrates it again only if the zero was not
		/// saved.
		/// </summary>
		private void MigrateLegacyPorts(GenericModuleConfig settings) {
			void AddOrUpdatePortRequirement(string Name, string Ref, int Port) {
				// An existing entry with the same Ref keeps its Name and only takes the new port
				// number.
				var port = settings.App.Ports.Find(p => p.Ref == Ref);
				if (port!=null) {
					port.Port = Port;
					return;
				}
				settings.App.Ports.Add(new PortRequirement() { Name = Name, Ref = Ref, Port = Port });
			}

			int MigratedPorts = 0;
			if (settings.App.ApplicationPort1 > 0) {
				AddOrUpdatePortRequirement("Application Port 1", nameof(settings.App.ApplicationPort1), settings.App.ApplicationPort1);
				settings.App.ApplicationPort1 = 0;
				MigratedPorts++;
			}
			if (settings.App.ApplicationPort2 > 0) {
				AddOrUpdatePortRequirement("Application Port 2", nameof(settings.App.ApplicationPort2), settings.App.ApplicationPort2);
				settings.App.ApplicationPort2 = 0;
				MigratedPorts++;
			}
			if (settings.App.ApplicationPort3 > 0) {
				AddOrUpdatePortRequirement("Application Port 3", nameof(settings.App.ApplicationPort3), settings.App.ApplicationPort3);
				settings.App.ApplicationPort3 = 0;
				MigratedPorts++;
			}
			if (settings.App.RemoteAdminPort > 0) {
				AddOrUpdatePortRequirement("Application Admin Port", nameof(settings.App.RemoteAdminPort), settings.App.RemoteAdminPort);
				settings.App.RemoteAdminPort = 0;
				MigratedPorts++;
			}
			if (MigratedPorts > 0)
				log.Info((FormattableString)$"{MigratedPorts} Legacy ports migrated.");
		}

		public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
		{
			// Assigning app here is what makes the rest of the class usable; WebMethods receives
			// this module rather than the app.
			app = new GenericApp(this);
			Application = app;
            APIMethods = new WebMethods(this);
		}

		public override void PostInit()
		{
			// Runs after the constructor's platform filtering, so a SteamCMD step removed for this
			// OS or architecture means no Steam helper is requested.
			if (settings.App.UpdateSources.Exists(src => src.UpdateSource == GenericModuleConfig.UpdateSteps.SteamCMD))
			{
				// When the helper is missing, the early return below also skips the update
				// provider lookup.
				steam = features.RequestFeature<steamcmdplugin.Steamcmdhelper>();
				if (steam == null) {
					log.Error((RawString)"Steam helper not available");
					return;
				}

				// SteamCMD works in RootDir, which the constructor created if it was absent.
				steam.WorkingDirectory = settings.App.RootDir;

				steam.SteamCMDConsoleOutput += (s, e) => app.InjectOuput("SteamCMD", e.Data);
				steam.UpdateProgressChange += app.ProgressChange;
			}
			if (features.GetFeatureIsAvailable<IUpdateProvider>()) {
				app.UpdateProvider = features.RequestFeature<IUpdateProvider>();
			}
		}

		public override IEnumerable<SettingStore> SettingStores
		{
			get
			{
				return Utilities.EnumerableFrom(settings);
			}
		}

		public void SaveChanges(string key, string value)
		{
			// On a failed parse, int.TryParse writes 0, so a non-numeric stored $MaxUsers sets
			// MaxUsers to 0 before saving.
			if (Backing.ContainsKey("$MaxUsers"))
				int.TryParse(Backing["$MaxUsers"], out settings.App.MaxUsers);

			//Save config normally
			config.Save(settings);
			// Config files are rewritten only after the settings are saved, so they always reflect
			// the values just stored.
			WriteMetaconfigs();

			//Apply Live settings if supported and we're running
			if (app.State == ApplicationState.Ready && settings.App.SupportsLiveSettingsChanges)
			{
				// The format receives key as {0} and value as {1}: "set {0} {1}" with MaxPlayers
				// and 10 sends "set MaxPlayers 10" to the running app.
				if (!string.IsNullOrWhiteSpace(key))
				{
					var command = string.Format(settings.App.LiveSettingChangeCommandFormat, key, value);
					app.WriteLine(command);
				}
			}
		}

		public IDictionary<string, string> ImportMetaconfigs(string ConfigFile = null)
		{
			IEnumerable<MetaConfigFile> files = MetaConfigFiles.Where(c => c.Importable);
			// A leading "./" or ".\" is stripped from the templated path before comparing, so
			// "./cfg/a.ini" matches a request for "cfg/a.ini".
			if (ConfigFile != null)
				files = files.Where(c => settings.App.GetTemplatedValue(c.ConfigFile, platform.OS).RegexReplace(@"(?:^\.[\\\/])?(.+)", "$1") == ConfigFile);
			Dictionary<string, string> result = new();
			foreach (MetaConfigFile fileInfo in files)
			{
				// Files that do not exist yet are skipped silently; ImportConfigFile is reached
				// only for files on disk.
				string finalpath = Path.Combine(app.BaseDirectory, settings.App.GetTemplatedValue(fileInfo.ConfigFile, platform.OS));
				if (!File.Exists(finalpath))
				{
					continue;
				}
				// Each entry returned is keyed "Meta.GenericModule.<FieldName>", and Backing has
				// already been updated by the time it arrives here.
				result.UpdateRange(ImportConfigFile(finalpath, fileInfo));
			}
			return result;
		}

		public void WriteMetaconfigs()
		{
			// Every listed file is written, importable or not, and its directory is created first.
			// A file type outside ini, kvp and jsonkvp that is not AutoMap is skipped without a
			// message.
			foreach (MetaConfigFile fileInfo in MetaConfigFiles)
			{
				string finalpath = Path.Combine(app.BaseDirectory, settings.App.GetTemplatedValue(fileInfo.ConfigFile, platform.OS));
				string dir = Path.GetDirectoryName(finalpath);
				Directory.CreateDirectory(dir);
				if (fileInfo.AutoMap)
				{
					MergeConfigFile(finalpath, fileInfo);
					continue;
				}
				switch (fileInfo.ConfigType)
				{
					case "ini":
						WriteConfigFile(finalpath, fileInfo.Subsections, fileInfo.ConfigFormat, fileInfo, configHeaderFormat: fileInfo.ConfigHeaderFormat);
						break;
					case "kvp":
						WriteConfigFile(finalpath, fileInfo.Subsections, fileInfo.ConfigFormat, fileInfo);
						break;
					case "jsonkvp":
						// For jsonkvp the output is "{", one tab-indented "\"name\":\"value\"" per
						// line joined with commas, then "}". Every value is written as a JSON
						// string.
						WriteConfigFile(finalpath, fileInfo.Subsections, "\t{0}:{1}", fileInfo, fileHeader: "{", fileFooter: "}", asJson: true);
						break;
				}
			}
		}

		// == CONFIG FILE MANAGEMENT ==================================================
		private void MergeConfigFile(string finalPath, MetaConfigFile fileInfo)
		{
			// Only "template" may target a missing file, because its content comes from the
			// template file rather than from finalPath.
			if (!File.Exists(finalPath) && fileInfo.ConfigType != "template") {
				log.Warning((FormattableString)$"Tried to merge config file {finalPath} but the file does not exist.");
				return;
			}
			// "jsonkvp", which is what "auto" gives for .json, is not a case here and lands in the
			// default warning; only an explicit "json" type is merged as JSON.
			switch (fileInfo.ConfigType)
			{
				case "json":
					MergeJSON(finalPath, fileInfo);
					break;
				case "ini":
					MergeINI(finalPath, fileInfo);
					break;
				case "xml":
					MergeXML(finalPath);
					break;
				case "kvp":
					MergeKVP(finalPath, fileInfo);
					break;
				case "template":
					MergeTemplate(finalPath, fileInfo);
					break;
				default:
					log.Warning((FormattableString)$"Tried to merge config file {finalPath} but this file type is not supported for automatic merging.");
					break;
			}
		}

		private IDictionary<string, string> ImportConfigFile(string finalPath, MetaConfigFile fileInfo)
		{
			// A "template" file passes this check but then falls to the default case and imports
			// nothing.
			if (!File.Exists(finalPath) && fileInfo.ConfigType != "template") {
				log.Warning((FormattableString)$"Tried to import config file {finalPath} but the file does not exist.");
				return new Dictionary<string, string>();
			}

			IDictionary<string, string> result;
			Dictionary<string, string> importSettings = new();
			switch (fileInfo.ConfigType)
			{
				case "json":
					result = ImportJSON(finalPath, fileInfo);
					break;
				case "ini":
					result = ImportINI(finalPath, fileInfo);
					break;
				case "kvp":
					result = ImportKVP(finalPath, fileInfo);
					break;
				case "xml":
					result = ImportXML(finalPath);
					break;
				default:
					result = new Dictionary<string, string>();
					log.Warning((FormattableString)$"Tried to merge config file {finalPath} but this file type is not supported for automatic importing.");
					break;
			}
			// A value is accepted only when a spec has that FieldName, the spec is not excluded
			// from import, and the value is new or differs from the stored one.
			foreach (var kvp in result.ToList())
			{
				DynamicSettingSpec dss = DynamicSettingSpecs.FirstOrDefault(dss => dss.FieldName == kvp.Key);
				if (dss != null && !dss.ExcludeFromImport && (!Backing.TryGetValue(kvp.Key, out var current) || current != kvp.Value))
				{
					log.Debug((FormattableString)$"Importing {kvp.Key} with value {kvp.Value}");
					// Backing is written here directly, so importing changes the settings even if
					// the caller ignores the returned dictionary.
					Backing[kvp.Key] = kvp.Value;
					importSettings[$"Meta.{nameof(GenericModule)}.{kvp.Key}"] = kvp.Value;
				}
			}

			return importSettings;
		}

		private void MergeTemplate(string finalPath, MetaConfigFile fileInfo)
		{
			Encoding encoding = fileInfo.GetEncoding();
			// The template path is used as given, so a relative ConfigFileTemplate resolves
			// against the current directory, and finalPath is overwritten whole.
			string TemplateContent = File.ReadAllText(fileInfo.ConfigFileTemplate, encoding);
			log.Info((FormattableString)$"Merging config file {finalPath} (Template) using {encoding.EncodingName} encoding.");
			string action(Match m)
			{
				var node = m.Groups[1].Value;
				var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);
				// Placeholders with no matching ParamFieldName are left in the output exactly as
				// written, braces included.
				if (spec == null) { return m.Value; }
				log.Debug((FormattableString)$"Merged setting {spec.FieldName} using {node}");
				return settings.App.GetValue(spec, platform.OS);
			}
			//Replace:
			string MergedContent = new Regex(@"{{(.+?)}}").Replace(TemplateContent, new MatchEvaluator(action));
			// The non-greedy "{{(.+?)}}" makes "{{a}}{{b}}" two placeholders rather than one; the
			// text between the braces must equal ParamFieldName exactly.
			File.WriteAllText(finalPath, MergedContent, encoding);
			log.Debug((FormattableString)$"Finished merging {finalPath}");
		}

		private void MergeINI(string finalPath, MetaConfigFile fileInfo)
		{
			Encoding encoding = fileInfo.GetEncoding();
			// Lines are rebuilt with AppendLine, so the rewritten file uses the platform newline
			// and ends with one.
			string[] Content = File.ReadAllLines(finalPath, encoding);
			StringBuilder result = new();
			string section = null;
			log.Info((FormattableString)$"Merging config file {finalPath} (INI format) using {encoding.EncodingName} encoding.");
			// Both the default key/value regex and the header regex can be overridden per file;
			// the default allows an empty value, so "Key=" still matches.
			string lineRegex = string.IsNullOrWhiteSpace(fileInfo.ConfigFormatRegex) ? @"^(?<key>.+?)=(?<value>.+?)?$" : fileInfo.ConfigFormatRegex;
			string keyFormat = string.IsNullOrWhiteSpace(fileInfo.ConfigFormat) ? "{0}={1}" : fileInfo.ConfigFormat;
			string sectionHeaderRegex = string.IsNullOrWhiteSpace(fileInfo.ConfigHeaderRegex) ? @"^\[(.+?)\]$" : fileInfo.ConfigHeaderRegex;
			foreach (string line in Content)
			{
				// Only "#" marks a comment; lines starting with ";" go on to the header and key
				// checks.
				if (line.StartsWith("#"))
				{
					result.AppendLine(line);
					continue;
				}
				if (line.Match(sectionHeaderRegex, out Match m))
				{
					section = m.Groups[1].Value;
					result.AppendLine(line);
					continue;
				}
				// The header check runs first, so a bracketed line always changes the section and
				// is never treated as a key.
				if (line.Match(lineRegex, out Match lineMatch))
				{
					// Key lines before the first section header are copied unchanged and can never
					// be merged.
					if (string.IsNullOrEmpty(section))
					{
						result.AppendLine(line);
						continue;
					}
					// The key is read by group number. With the default pattern, group 1 is the
					// named key group, but in a custom pattern .NET numbers unnamed groups first.
					// Keys are not trimmed, so "Max = 5" under [Server] yields node "Server.Max ".
					var key = lineMatch.Groups[1].Value;
					var node = $"{section}.{key}";
					var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);
					if (spec == null)
					{
						log.Developer((FormattableString)$"No merge available for {node}");
						result.AppendLine(line);
						continue;
					}
					log.Debug((FormattableString)$"Merged setting {spec.FieldName} using {node}");
					// For example, [Server] followed by MaxPlayers=10 looks up
					// "Server.MaxPlayers"; with a matching spec, the line becomes
					// "MaxPlayers=<current value>" through keyFormat.
					result.AppendLine(string.Format(keyFormat, key, settings.App.GetValue(spec, platform.OS)));
					continue;
				}
				result.AppendLine(line);
			}
			File.WriteAllText(finalPath, result.ToString(), encoding);
			log.Debug((FormattableString)$"Finished merging {finalPath}");
		}

		private IDictionary<string, string> ImportINI(string finalPath, MetaConfigFile fileInfo)
		{
			Encoding encoding = fileInfo.GetEncoding();
			string[] Content = File.ReadAllLines(finalPath, encoding);
			var result = new Dictionary<string, string>();
			string section = null;
            log.Info((FormattableString)$"Importing config file {finalPath} (INI format).");
			// Uses the same patterns as MergeINI, so a file merged with given regexes should be
			// imported with the same ones.
			string lineRegex = string.IsNullOrWhiteSpace(fileInfo.ConfigFormatRegex) ? @"^(?<key>.+?)=(?<value>.+?)?$" : fileInfo.ConfigFormatRegex;
			string sectionHeaderRegex = string.IsNullOrWhiteSpace(fileInfo.ConfigHeaderRegex) ? @"^\[(.+?)\]$" : fileInfo.ConfigHeaderRegex;
			foreach (string line in Content)
			{
				// Comments, headers, key lines outside any section and unmatched lines produce
				// nothing.
				if (line.StartsWith("#"))
				{
					continue;
				}
				if (line.Match(sectionHeaderRegex, out Match m))
				{
					section = m.Groups[1].Value;
					continue;
				}
				if (line.Match(lineRegex, out Match lineMatch))
				{
					if (string.IsNullOrEmpty(section))
						continue;
					var key = lineMatch.Groups[1].Value;
					var node = $"{section}.{key}";
					var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);
					if (spec == null)
					{
						log.Developer((FormattableString)$"No import available for {node}");
						continue;
					}
					log.Debug((FormattableString)$"Imported setting {spec.FieldName} using {node}");
					// The key comes from group 1 but the value from the named "value" group;
					// results are keyed by FieldName, not by node.
					result[spec.FieldName] = lineMatch.Groups["value"].Value;
					continue;
				}
			}
			log.Debug((FormattableString)$"Finished importing {finalPath}");
			return result;
		}

		private void MergeKVP(string finalPath, MetaConfigFile fileInfo)
		{
			Encoding encoding = fileInfo.GetEncoding();
			// There is no default pattern here: ConfigFormatRegex and ConfigFormat must both be
			// set for kvp files.
			var regex = new Regex(fileInfo.ConfigFormatRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant);
			// GetGroupNames always includes "0" for the whole match, so exactly "0", "key" and
			// "value" gives length 3. Any extra group, named or unnamed, pushes it past 3.
			string[] keys = regex.GetGroupNames();
			// Nothing in MergeKVP or WriteMetaconfigs catches this exception, so it leaves
			// SaveChanges and the remaining files in the list are not written.
			if (keys.Length != 3
				|| !keys.Contains("key") || !keys.Contains("value"))
				throw new InvalidOperationException("KVP Match regex must contain exactly 2 capture groups called 'key' and 'value'.");
			string[] Content = File.ReadAllLines(finalPath, encoding);
			StringBuilder result = new();
			log.Info((FormattableString)$"Merging config file {finalPath} (KVP format) using {encoding.EncodingName} encoding.");
			foreach (var line in Content)
			{
				if (line.Match(regex, out Match m))
				{
					var key = m.Groups["key"].Value;
					var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == key);
					if (spec == null)
					{
						log.Developer((FormattableString)$"No merge available for {key}");
						result.AppendLine(line);
						continue;
					}
					log.Debug((FormattableString)$"Merged setting {spec.FieldName} using {key}");
					result.AppendLine(string.Format(fileInfo.ConfigFormat, key, settings.App.GetValue(spec, platform.OS)));
				}
				else
					result.AppendLine(line);
			}
			File.WriteAllText(finalPath, result.ToString(), encoding);
			log.Debug((FormattableString)$"Finished merging {finalPath}");
		}

		private IDictionary<string, string> ImportKVP(string finalPath, MetaConfigFile fileInfo)
		{
			Encoding encoding = fileInfo.GetEncoding();
			var regex = new Regex(fileInfo.ConfigFormatRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant);
			string[] keys = regex.GetGroupNames();
			if (keys.Length != 3
				|| !keys.Contains("key") || !keys.Contains("value"))
				throw new InvalidOperationException("KVP Match regex must contain exactly 2 capture groups called 'key' and 'value'.");
			var result = new Dictionary<string, string>();
			string[] Content = File.ReadAllLines(finalPath, encoding);
			log.Info((FormattableString)$"Importing config file {finalPath} (KVP format).");
			foreach (var line in Content)
			{
				if (line.Match(regex, out Match m))
				{
					// Unlike INI, there are no sections: the raw key is compared straight with
					// ParamFieldName.
					var key = m.Groups["key"].Value;
					var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == key);
					if (spec == null)
					{
						log.Developer((FormattableString)$"No merge available for {key}");
						continue;
					}
					log.Debug((FormattableString)$"Imported setting {spec.FieldName} using {key}");
					result[spec.FieldName] = m.Groups["value"].Value;
				}
			}
			log.Debug((FormattableString)$"Finished importing {finalPath}");
			return result;
		}

		private void MergeXML(string finalPath)
		{
			XmlDocument doc = new();
			doc.Load(finalPath);
			log.Info((FormattableString)$"Merging config file {finalPath} (XML format)");
			// ParamFieldName is used as an XPath expression, and every spec with one is tried, so
			// specs meant for other files log a warning here.
			foreach (DynamicSettingSpec spec in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
			{
				XmlNode node = doc.SelectSingleNode(spec.ParamFieldName);
				if (node == null) { log.Warning((FormattableString)$"No XML document node could be found for {spec.ParamFieldName}"); continue; }
				log.Debug((FormattableString)$"Merged setting {spec.FieldName} using {spec.ParamFieldName}");
				switch (node.NodeType)
				{
					// Setting InnerText on an element replaces all of its children with a single
					// text node.
					case XmlNodeType.Element:
						node.InnerText = settings.App.GetValue(spec, platform.OS);
						break;
					case XmlNodeType.Attribute:
					case XmlNodeType.Text:
						node.Value = settings.App.GetValue(spec, platform.OS);
						break;
					default:
						node.Value = settings.App.GetValue(spec, platform.OS);
						break;
				}
			}
			doc.Save(finalPath);
			log.Debug((FormattableString)$"Finished merging {finalPath}");
		}

		private IDictionary<string, string> ImportXML(string finalPath)
		{
			XmlDocument doc = new();
			doc.Load(finalPath);
            log.Info((FormattableString)$"Importing config file {finalPath} (XML format)");
			var result = new Dictionary<string, string>();
			foreach (DynamicSettingSpec spec in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
			{
				// Only the first node the XPath selects is read.
				XmlNode node = doc.SelectSingleNode(spec.ParamFieldName);
				if (node == null) { log.Warning((FormattableString)$"No XML document node could be found for {spec.ParamFieldName}"); continue; }
				log.Debug((FormattableString)$"Imported setting {spec.FieldName} using {spec.ParamFieldName}");
				switch (node.NodeType)
				{
					case XmlNodeType.Element:
						result[spec.FieldName] = node.InnerText;
						break;
					case XmlNodeType.Attribute:
					case XmlNodeType.Text:
						result[spec.FieldName] = node.Value;
						break;
					default:
						result[spec.FieldName] = node.Value;
						break;
				}
			}
			log.Debug((FormattableString)$"Finished importing {finalPath}");
			return result;
		}

		private void MergeJSON(string finalPath, MetaConfigFile fileInfo)
		{
			Encoding encoding = fileInfo.GetEncoding();
			JObject o = JObject.Parse(File.ReadAllText(finalPath, encoding));
			log.Info((FormattableString)$"Merging config file {finalPath} (JSON format) using {encoding.EncodingName} encoding.");
			// Specs are matched by SelectToken path, and a path absent from the document is
			// skipped without a log entry.
			foreach (DynamicSettingSpec spec in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
			{
				JToken token = o.SelectToken(spec.ParamFieldName);
				if (token == null)
					continue;
				log.Debug((FormattableString)$"Merged setting {spec.FieldName} using {spec.ParamFieldName}");
				// The new token takes the type of the old one, so a number stays a number and a
				// boolean stays a boolean.
				token.Replace(JToken.FromObject(GetTokenTypedValue(spec, token.Type)));
			}
			// The whole document is re-serialized with indentation, so the original layout is not
			// preserved.
			File.WriteAllText(finalPath, o.ToString(Newtonsoft.Json.Formatting.Indented), encoding);
			log.Debug((FormattableString)$"Finished merging {finalPath}");
		}

		private IDictionary<string, string> ImportJSON(string finalPath, MetaConfigFile fileInfo)
		{
			Encoding encoding = fileInfo.GetEncoding();
			JObject o = JObject.Parse(File.ReadAllText(finalPath, encoding));
			var result = new Dictionary<string, string>();
			log.Info((FormattableString)$"Importing config file {finalPath} (JSON format)");
			foreach (DynamicSettingSpec spec in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
			{
				JToken token = o.SelectToken(spec.ParamFieldName);
				if (token == null)
					continue;
				// Only specs already present in Backing are imported from JSON, which the other
				// formats do not require.
				if (!Backing.ContainsKey(spec.FieldName))
					continue;
				log.Debug((FormattableString)$"Imported setting {spec.FieldName} using {spec.ParamFieldName}");
				// Add throws if two specs share a FieldName. For a string token, ToString gives
				// the bare text; for objects and arrays, it gives formatted JSON.
				result.Add(spec.FieldName, token.ToString());
			}
			log.Debug((FormattableString)$"Finished importing {finalPath}");
			return result;
		}

		private object GetTokenTypedValue(DynamicSettingSpec spec, JTokenType TokenType)
		{
			// The stored value is a string and is converted here to fit the target token's type.
			string value = settings.App.GetValue(spec, platform.OS);
			try
			{
				if (TokenType == JTokenType.Array) {
					switch (spec.Special) {
					case "array:number":
						// The stored value must be a JSON string array; for example, ["1","2"]
						// becomes int[] {1, 2} when Special is "array:number".
						return Array.ConvertAll(JsonConvert.DeserializeObject<string[]>(value), int.Parse);
					case "array:text":
						return JsonConvert.DeserializeObject<string[]>(value);
					default:
						return JsonConvert.DeserializeObject<string[]>(value);
					}
				}
				switch (TokenType) {
				case JTokenType.Boolean:
					// Convert.ToBoolean accepts "True" or "false" in any case but not "1", which
					// throws and falls back to false below.
					return Convert.ToBoolean(value);
				case JTokenType.Integer:
					return Convert.ToInt32(value);
				case JTokenType.Float:
					// Convert.ToSingle parses with the current culture, so decimal separators
					// follow the host locale.
					return Convert.ToSingle(value);
				case JTokenType.String:
					return value;
				case JTokenType.None:
					return null;
				case JTokenType.Null:
					return null;
				case JTokenType.Undefined:
					return null;
				default:
					return value;
				}
			}
			catch (FormatException)
			{
				log.Warning((FormattableString)$"Unable to express {value} from {spec.FieldName} as {TokenType}");
				// Only FormatException is caught; an OverflowException such as "99999999999" for
				// an Integer token, or malformed array JSON, propagates to MergeJSON.
				switch (TokenType)
				{
					case JTokenType.Boolean:
						return false;
					case JTokenType.Integer:
						return default(int);
					case JTokenType.Float:
						return default(float);
					default:
						return value;
				}
			}
		}

		private void WriteConfigFile(string finalPath, IEnumerable<MetaConfigSubsection> subsections, string configFormat, MetaConfigFile fileInfo, string configHeaderFormat = null, string fileHeader = null, string fileFooter = null, bool asJson = false)
		{
			try
			{
				Encoding encoding = fileInfo.GetEncoding();
				// The StreamWriter truncates the file as soon as it opens, so an error later on
				// can leave it empty or partial.
				log.Info((FormattableString)$"Writing config file {finalPath} using {encoding.EncodingName} encoding.");
				using StreamWriter sw = new StreamWriter(finalPath, false, encoding);
				if (!String.IsNullOrEmpty(fileHeader))
					sw.WriteLine(fileHeader);
				// Shared variables are read once per file and used only to resolve SettingMappings
				// values.
				IDictionary<string, string> sharedVariables = settings.App.GetSharedVariables();
				// JSON entries are quoted and escaped strings, separated by commas
				string quote(string text) => asJson ? JsonConvert.ToString(text) : text;
				// Lines are collected for all subsections and written in one go, so the JSON comma
				// separators fall only between entries.
				var lines = new List<string>();
				void handlerSubsection(MetaConfigSubsection s)
				{
					// When a header format is given, each subsection writes its heading line
					// before its entries, even if it has none.
					if (!string.IsNullOrWhiteSpace(configHeaderFormat))
					{
						lines.Add(string.Format(configHeaderFormat, s.Heading));
					}
					// An AutoMap subsection writes every spec not marked IncludeInCommandLine,
					// using each FieldName as the key.
					if (s.AutoMap)
					{
						DynamicSettingSpecs
							.Where(s => !s.IncludeInCommandLine)
							.Select(s => new { name = s.FieldName, value = settings.App.GetValue(s, platform.OS) })
							.Select(n => string.Format(configFormat, quote(n.name), quote(n.value)))
							.ForEach(lines.Add);
					}
					// Each mapping value is resolved in order: a spec with that FieldName gives
					// its current value, then a shared variable of that name, and otherwise the
					// text itself is written literally.
					s.SettingMappings.Select(kvp => new { name = kvp.Key, spec = DynamicSettingSpecs.FirstOrDefault(s => s.FieldName == kvp.Value), value = sharedVariables.ContainsKey(kvp.Value) ? sharedVariables[kvp.Value] : kvp.Value })
						.Select(n => string.Format(configFormat, quote(n.name), quote(n.spec == null ? n.value : settings.App.GetValue(n.spec, platform.OS))))
						.ForEach(lines.Add);
				}
				subsections.ForEach(handlerSubsection);
				// With asJson the separator is "," plus the writer's newline, so no comma follows
				// the last entry.
				if (lines.Count > 0)
					sw.WriteLine(string.Join((asJson ? "," : "") + sw.NewLine, lines));
				if (!String.IsNullOrEmpty(fileFooter))
					sw.WriteLine(fileFooter);
			}
			catch (Exception e)
			{
				// Errors are logged and swallowed here, so SaveChanges carries on with the next
				// file.
				log.Error((RawString)"Unable to write application specific configuration files.");
				log.WriteException(e);
			}
		}
	}
}
