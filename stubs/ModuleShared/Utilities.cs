// Stand-in for the AMP host SDK (ModuleShared): helpers and extension methods the parts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared
{
    public static class Utilities
    {
        public static ILogger DefaultLogger { get; set; } = new GSMyAdmin.ConsoleLogger();

        public static IEnumerable<T> EnumerableFrom<T>(params T[] Items) => Items;

        public static string GetFriendlyFileSize(double Bytes, int Decimals = 0)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            while (Bytes >= 1024 && unit < units.Length - 1) { Bytes /= 1024; unit++; }
            return $"{Math.Round(Bytes, Decimals)} {units[unit]}";
        }

        /// <summary>Downloads a URL into a file, reporting progress into the task and ending it.</summary>
        public static async Task DownloadFileWithProgressAsync(string Url, string TargetFile, RunningTask Task, bool Overwrite = true, string UserAgent = null)
        {
            try
            {
                if (!Overwrite && File.Exists(TargetFile)) { Task.End(TaskState.Failed, "File already exists"); return; }
                using var client = new HttpClient();
                if (UserAgent != null) { client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent); }
                using var response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                using var source = await response.Content.ReadAsStreamAsync();
                using var target = File.Create(TargetFile);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read);
                    done += read;
                    if (total > 0) { Task.ProgressPercent = (int)(done * 100 / total.Value); }
                }
                Task.ProgressPercent = 100;
                Task.End(TaskState.Completed);
            }
            catch (Exception ex)
            {
                Task.End(TaskState.Failed, ex.Message);
            }
        }
    }

    public static class Wildcard
    {
        public static Regex ToRegex(string Pattern)
        {
            return new Regex("^" + Regex.Escape(Pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }
    }

    public static class StringExtensions
    {
        public static bool IsMatch(this string Input, string Pattern) => Regex.IsMatch(Input ?? "", Pattern);

        public static bool Match(this string Input, string Pattern, out Match Result)
        {
            Result = Regex.Match(Input ?? "", Pattern);
            return Result.Success;
        }

        public static bool Match(this string Input, Regex Pattern, out Match Result)
        {
            Result = Pattern.Match(Input ?? "");
            return Result.Success;
        }

        public static string RegexReplace(this string Input, string Pattern, string Replacement) => Regex.Replace(Input, Pattern, Replacement);

        public static RawString RawString(this string Input) => new RawString(Input);

        /// <summary>Splits "SomeName" into "Some Name".</summary>
        public static string DeCamelCase(this string Input) => Regex.Replace(Input, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

        /// <summary>Converts a string to T: enums by name, IP addresses parsed, anything else through Convert.</summary>
        public static T CoerceInto<T>(this string Input) => (T)CoerceInto(Input, typeof(T));

        public static object CoerceInto(this string Input, Type Target)
        {
            if (Target == typeof(string)) { return Input; }
            if (Target.IsEnum) { return Enum.Parse(Target, Input, true); }
            if (Target == typeof(System.Net.IPAddress)) { return System.Net.IPAddress.Parse(Input); }
            if (Target == typeof(Guid)) { return Guid.Parse(Input); }
            if (Target == typeof(bool) && int.TryParse(Input, out int b)) { return b != 0; }
            return Convert.ChangeType(Input, Target, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Replaces each {{Member}} with the value of that member of Source.</summary>
        public static string MergeMembersIntoFormat(this string Format, object Source)
        {
            var type = Source.GetType();
            return Regex.Replace(Format, @"{{(\w+)}}", m =>
            {
                var prop = type.GetProperty(m.Groups[1].Value);
                var field = type.GetField(m.Groups[1].Value);
                var value = prop != null ? prop.GetValue(Source) : field?.GetValue(Source);
                return value == null && prop == null && field == null ? m.Value : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            });
        }
    }

    public static class Extensions
    {
        public static T UnwrapTask<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        public static void UnwrapTask(this Task task) => task.GetAwaiter().GetResult();

        public static void InvokeSafe<T>(this EventHandler<T> Handler, object Sender, T Args)
        {
            if (Handler == null) { return; }
            foreach (EventHandler<T> h in Handler.GetInvocationList())
            {
                try { h(Sender, Args); }
                catch (Exception ex) { Utilities.DefaultLogger.WriteException(ex); }
            }
        }

        public static string ReadToEnd(this Stream Source)
        {
            using var reader = new StreamReader(Source);
            return reader.ReadToEnd();
        }

        public static void UpdateRange<K, V>(this IDictionary<K, V> Target, IEnumerable<KeyValuePair<K, V>> Values)
        {
            foreach (var kvp in Values) { Target[kvp.Key] = kvp.Value; }
        }

        public static void ForEach<T>(this IEnumerable<T> Items, Action<T> Action)
        {
            foreach (var item in Items) { Action(item); }
        }

        public static void BufferedCopyTo(this Stream Source, Stream Target, int BufferSize = 81920) => Source.CopyTo(Target, BufferSize);

        /// <summary>Extracts every entry into Target in the background, raising the zip's ExtractProgress events (a handler may cancel an entry,
        /// which stops the extraction). Ends the task if no handler did: failed with the error's message, else completed.</summary>
        public static Task ExtractAllAsync(this Ionic.Zip.ZipFile Zip, string Target, Ionic.Zip.ExtractExistingFileAction Action, RunningTask Task)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                try { Zip.ExtractAll(Target, Action); }
                catch (Exception ex) { Task.End(TaskState.Failed, ex.Message); }
                if (Task.State == TaskState.Running) { Task.End(TaskState.Completed); }
            });
        }
    }
}
