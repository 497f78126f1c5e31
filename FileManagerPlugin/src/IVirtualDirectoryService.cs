/*
 * Declares a registry that maps names to base directories, lets callers resolve directories and
 * files under a registered name, and supports adding, bulk-adding and removing those
 * registrations.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FileManagerPlugin {
    public interface IVirtualDirectoryService {
        DirectoryInfo GetDirectory(String VDSName, String SubDirectory="");
        FileInfo GetFile(String VDSName, String FilePath);
		IReadOnlyDictionary<String, DirectoryInfo> Directories { get; }
        void RegisterDirectory(String VDSName, DirectoryInfo BaseDirectory);
        void RegisterRange(IEnumerable<KeyValuePair<String, DirectoryInfo>> Values);
        bool ExclusiveMode { get; set; }
        void RemoveDirectory(String VDSName);
        void RemoveAll();
        
    }
}
