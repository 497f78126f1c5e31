/*
 * Keeps a thread-safe map from virtual directory names to base folders and turns a name plus a
 * relative path into a full file system path. GetDirectory and GetFile both go through Resolve and
 * return null whenever it does, which happens for an unknown name or for a sub-path that lands
 * outside the base folder. Paths are compared ignoring case on Windows and case-sensitively
 * elsewhere.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace FileManagerPlugin {
    public class VirtualDirectoryService : IVirtualDirectoryService {
        private readonly ConcurrentDictionary<String, DirectoryInfo> directories = new ConcurrentDictionary<String, DirectoryInfo>();

        private static StringComparison PathComparer => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        public IReadOnlyDictionary<String, DirectoryInfo> Directories => directories;

        public bool ExclusiveMode { get; set; }

        public DirectoryInfo GetDirectory(String VDSName, String SubDirectory="") {
            var fullName = Resolve(VDSName, SubDirectory);
            return fullName == null ? null : new DirectoryInfo(fullName);
        }

        public FileInfo GetFile(String VDSName, String FilePath) {
            var fullName = Resolve(VDSName, FilePath);
            return fullName == null ? null : new FileInfo(fullName);
        }

        // The full path of SubPath inside the named directory, or null for an unknown name or a path that leaves it.
        private String Resolve(String VDSName, String SubPath) {
            // A null name is rejected first because ConcurrentDictionary throws on a null key.
            if (VDSName == null || !directories.TryGetValue(VDSName, out var baseDirectory))
                return null;

            // The trailing separator is removed so that bases "/srv/x/" and "/srv/x" compare the
            // same.
            var basePath = Path.TrimEndingDirectorySeparator(baseDirectory.FullName);
            // GetFullPath collapses ".." segments, so "/srv/x" combined with "../y" becomes
            // "/srv/y", which the check below rejects.
            var fullName = Path.GetFullPath(Path.Combine(basePath, SubPath ?? ""));

            // Accepts the base itself or anything under base plus a separator; the separator keeps
            // "/srv/xy" from matching the base "/srv/x".
            if (Path.TrimEndingDirectorySeparator(fullName).Equals(basePath, PathComparer) || fullName.StartsWith(basePath + Path.DirectorySeparatorChar, PathComparer))
                return fullName;

            return null;
        }

        public void RegisterDirectory(String VDSName, DirectoryInfo BaseDirectory) {
            // Indexer assignment replaces any existing registration with the same name.
            directories[VDSName] = BaseDirectory;
        }

        public void RegisterRange(IEnumerable<KeyValuePair<String, DirectoryInfo>> Values) {
            foreach (var kvp in Values) {
                RegisterDirectory(kvp.Key, kvp.Value);
            }
        }

        public void RemoveDirectory(String VDSName) {
            directories.TryRemove(VDSName, out _);
        }

        public void RemoveAll() {
            directories.Clear();
        }
    }
}
