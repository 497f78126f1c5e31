/*
 * Exposes file-manager operations as JSON web methods: browsing, chunked upload and download, zip
 * creation and extraction, rename, copy, trash and backup exclusions. It also serves direct-mode
 * whole-file reads and writes through GetFile(Uri) and SetFile. Every caller-supplied path goes
 * through GetFile or GetDirectory. A leading "__VDS__" segment routes the path to the virtual
 * directory service; any other path resolves against the configured base path. MayAccessFileOrPath
 * or MayAccessVDSFileOrPath then decides whether the result stays inside an allowed root.
 * ReadFileChunk and WriteFileChunk keep streams open between calls in _openFileStreams, and a
 * timer started in the constructor closes idle ones. Archive work and URL downloads create a
 * running task, return it at once and finish in the background.
 */
using Ionic.Zip;
using ModuleShared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace FileManagerPlugin
{
    /// <summary>
    /// Each JSON-exposed method carries a RequiresPermissions attribute naming the
    /// FileManagerPermissions value it needs. A few methods also check permissions inside their
    /// bodies.
    /// </summary>
    public class WebMethods : WebMethodsBase, IVirtualFileService, IWSTransferHandler
    {
        /// <summary>
        /// Permission names used by the RequiresPermissions and OptionalPermissions attributes and
        /// by the PermissionState and HasPermission checks below. ConnectViaSFTP is attached only
        /// to Dummy.
        /// </summary>
        public enum FileManagerPermissions
        {
            CreateArchive,
            ExtractArchive,
            BrowseFiles,
            DownloadFiles,
            UploadFiles,
            RenameFiles,
            ChangeFileExtension,
            CopyFiles,
            TrashFiles,
            TrashDirectories,
            EmptyTrash,
            CreateDirectory,
            RenameDirectories,
            ChangeBackupExclusions,
            DownloadFromURL,
            ModifyAMPConfigFiles,
            ConnectViaSFTP
        }

        [System.Serializable]
        public class DirectoryListing
        {
            public bool IsDirectory { get; set; }

            /// <summary>
            /// Set to true only for rows built from _vds.Directories when the root is listed.
            /// </summary>
            public bool IsVirtualDirectory { get; set; }

            public string Filename { get; set; }

            /// <summary>
            /// Holds the file length for files and is 0 for directories and virtual directories.
            /// </summary>
            public long SizeBytes { get; set; }

            public DateTime Created { get; set; }

            public DateTime Modified { get; set; }

            public bool IsDownloadable { get; set; }

            /// <summary>
            /// Derived from CanUploadExtension, so it reflects upload rules, not read permissions.
            /// </summary>
            public bool IsEditable { get; set; }

            public bool IsArchive { get; set; }

            /// <summary>
            /// True when any pattern line in the folder's .backupExclude file matches the entry
            /// name.
            /// </summary>
            public bool IsExcludedFromBackups { get; set; }

            public override string ToString()
            {
                // Prefixes the name with D or F, so a directory "logs" prints as "Dlogs" and a
                // file "a.txt" as "Fa.txt".
                return (IsDirectory ? "D" : "F") + Filename;
            }
        }

        /// <summary>
        /// Result of GetFileChunk. BytesLength is the count actually read, which can be smaller
        /// than the requested length near the end of the file.
        /// </summary>
        public class FileChunkData
        {
            public string Base64Data { get; set; }

            public int BytesLength { get; set; }
        }

        private readonly FileManagerSettingStore _settings = null;
        private readonly IRunningTasksManager _tasks = null;
        readonly SupportedOS _platform;
        private readonly ILogger _log;
        private readonly IVirtualDirectoryService _vds;

        private const string TrashDir = ".trash";

        /// <summary>
        /// Open streams kept between chunked calls, keyed by the Filename string exactly as the
        /// caller passed it. ReadFileChunk, WriteFileChunk and the cleanup timer all touch this
        /// dictionary while holding a lock on it.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileStreamOccupancy> _openFileStreams = new ConcurrentDictionary<string, FileStreamOccupancy>();
        /// <summary>
        /// Serves both as the idle limit and as the timer period. An entry last touched at t=0
        /// survives the check at t=29s and is closed by the check at t=59s, so an idle stream can
        /// live almost twice this long.
        /// </summary>
        private readonly TimeSpan _fileStreamTimeout = TimeSpan.FromSeconds(30);
        private readonly System.Threading.Timer _cleanupTimer;
        /// <summary>
        /// Extensions flagged as IsArchive in listings, compared against the lowercased extension.
        /// ExtractArchive still accepts only .zip.
        /// </summary>
        private readonly string[] archiveFormats = { ".zip", ".mb2", ".rar", ".gz", ".bz2" };
        public WebMethods(FileManagerSettingStore settingStore, IRunningTasksManager tasks, SupportedOS platform, ILogger log, IVirtualDirectoryService vds)
        {
            _settings = settingStore;
            _tasks = tasks;
            _platform = platform;
            _vds = vds;
            _log = log;

            // The first tick runs immediately (TimeSpan.Zero), and later ticks follow every 30
            // seconds on a thread-pool thread.
            _cleanupTimer = new System.Threading.Timer(CleanupOpenFileStreams, null, TimeSpan.Zero, _fileStreamTimeout);
        }

        /// <summary>
        /// Closes and forgets every stream idle longer than _fileStreamTimeout. The matches are
        /// copied with ToList before any removal, so the dictionary is not changed while the query
        /// is being enumerated.
        /// </summary>
        private void CleanupOpenFileStreams(object state)
        {
            lock (_openFileStreams)
            {
                foreach (var entry in _openFileStreams.Where(entry => DateTime.UtcNow - entry.Value.LastUpdate > _fileStreamTimeout).ToList())
                {
                    entry.Value.FileStream.Dispose();
                    _openFileStreams.TryRemove(entry.Key, out _);
                }
            }
        }

        /// <summary>
        /// Path comparisons ignore case on Windows and are exact elsewhere, in line with the usual
        /// file system case rules of each platform.
        /// </summary>
        StringComparison PlatformPathComparer => _platform == SupportedOS.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // Whether FullPath is Dir itself or lies below it (a sibling whose name begins with Dir's name is not)
        bool IsInside(string FullPath, string Dir) => (Path.TrimEndingDirectorySeparator(FullPath) + Path.DirectorySeparatorChar).StartsWith(Path.TrimEndingDirectorySeparator(Dir) + Path.DirectorySeparatorChar, PlatformPathComparer);

        /// <summary>
        /// Access gate for base-relative paths. It refuses any path with a segment that is exactly
        /// ".." or ":". It then resolves the path and demands ModifyAMPConfigFiles for .kvp files
        /// and ampconfig.conf. Finally it allows the path only inside the base directory or inside
        /// one of the registered virtual directory roots.
        /// </summary>
        bool MayAccessFileOrPath(string FileOrPath)
        {
            // Check for insecure path functions
            var splitted = FileOrPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (splitted.Contains("..") || splitted.Contains(":"))
                return false;

            // Resolve the path against the base directory
            var baseDir = new DirectoryInfo(_settings.FileManager.BasePath);
            // A path already starting with the base full name is kept as-is; any other path is
            // joined to the base. With base /srv/base, "world/level.dat" becomes
            // /srv/base/world/level.dat. A rooted argument makes Path.Combine return that argument
            // unchanged, and IsInside then judges it.
            string absolutePath = FileOrPath.StartsWith(baseDir.FullName) ? FileOrPath : Path.Combine(baseDir.FullName, FileOrPath);

            // FileInfo normalizes the path, so FullName is the form that the containment checks
            // compare.
            FileInfo Info = new FileInfo(absolutePath);

            // Both names are lowercased before comparing, so "AMPConfig.conf" and "x.KVP" also
            // match. The check is "!= true" so that an unknown (null) permission state denies
            // access just like false does.
            if (Info.Extension.ToLower() == ".kvp" || Info.Name.ToLower() == "ampconfig.conf")
            {
                // Possible dupe instance conf file

                if (AMPSession.Current.PermissionState(FileManagerPermissions.ModifyAMPConfigFiles) != true)
                {
                    return false;
                }
            }

            // Permit if inside of base directory
            if (IsInside(Info.FullName, baseDir.FullName))
                return true;

            // or in a registered virtual directory
            return _vds.Directories.Any(k => IsInside(Info.FullName, k.Value.FullName));
        }

        /// <summary>
        /// Access gate for virtual-directory paths. The "__VDS__" prefix (7 characters) is dropped,
        /// the first segment names the virtual directory, and the rest must stay inside that
        /// directory's root. For example, "__VDS__Backups/old/a.zip" looks up "Backups" and then
        /// checks old/a.zip under its root.
        /// </summary>
        bool MayAccessVDSFileOrPath(string FileOrPath)
        {
            if(FileOrPath.StartsWith("__VDS__"))
            {
                FileOrPath = FileOrPath.Substring(7);
            }

            // The same ".." and ":" segment rule as MayAccessFileOrPath applies, here before the
            // virtual directory is looked up.
            var splitted = FileOrPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (splitted.Contains("..") || splitted.Contains(":"))
                return false;

            var baseDir = _vds.GetDirectory(splitted[0], "");
            // An unknown virtual directory name refuses access instead of falling back to the base
            // path.
            if (baseDir == null)
                return false;

            FileOrPath = string.Join(Path.DirectorySeparatorChar.ToString(), splitted.Skip(1)); // Strip out the virtual directory name

            // The remainder is joined to the virtual root and normalized through FileInfo, so the
            // result is compared as a full path.
            return IsInside(new FileInfo(Path.Combine(baseDir.FullName, FileOrPath)).FullName, baseDir.FullName);
        }

        /// <summary>
        /// Resolves a base-relative file. It throws UnauthorizedAccessException rather than
        /// returning null when access is refused. When throwIfNotExists is set, a missing file
        /// throws FileNotFoundException.
        /// </summary>
        FileInfo GetLocalFile(string Filename, bool throwIfNotExists = false)
        {
            if (!MayAccessFileOrPath(Filename))
                throw new UnauthorizedAccessException();

            FileInfo result = new FileInfo(Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, Filename));

            if (throwIfNotExists && !result.Exists)
                throw new FileNotFoundException("The specified file does not exist.", Filename);

            return result;
        }

        /// <summary>
        /// Directory counterpart of GetLocalFile. A missing directory is also reported as a
        /// FileNotFoundException.
        /// </summary>
        DirectoryInfo GetLocalDirectory(string Directory, bool throwIfNotExists = false)
        {
            if (!MayAccessFileOrPath(Directory))
                throw new UnauthorizedAccessException();

            DirectoryInfo result = new DirectoryInfo(Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, Directory));

            if (throwIfNotExists && !result.Exists)
                throw new FileNotFoundException("The specified directory does not exist.", Directory);

            return result;
        }

        /// <summary>
        /// Has an empty body, and no other member shown here carries the ConnectViaSFTP permission.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ConnectViaSFTP)]
        public void Dummy()
        {
        }

        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public ActionResult<string> CalculateFileMD5Sum(string FilePath)
        {
            // Hashes the file as a stream and returns lowercase hex with no dashes. For example,
            // bytes 0xAB 0x01 give "AB-01" from BitConverter, which then becomes "ab01".
            using (MD5 md5 = MD5.Create())
            {
                var result = GetFile(FilePath);

                // GetFile returns null when the path is refused, not when the file is missing.
                if (result == null)
                    return ActionResult<string>.FailureReason("No such file".RawString());

                using (FileStream stream = result.OpenRead())
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        
        /// <summary>
        /// Adds a file or directory name to, or removes it from, the .backupExclude list in the
        /// folder that contains it. GetDirectoryListing reads that list back as wildcard patterns.
        /// Excluding the directory "world/logs" writes the line "logs" into world/.backupExclude.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ChangeBackupExclusions)]
        public ActionResult ChangeExclusion(string ModifyPath, bool AsDirectory, bool Exclude)
        {
            string filename;
            DirectoryInfo DirectoryToCreateExclusionIn;

            if (AsDirectory)
            {
                // For directories, add a backup exclude rule to the PARENT folder
                var directory = GetDirectory(ModifyPath);

                if (directory == null || !directory.Exists)
                {
                    return ActionResult.FailureReason("The specified path doesn't exist.".RawString());
                }

                // A directory's rule lives in its parent, so the stored entry is just the
                // directory's own name.
                filename = directory.Name;
                DirectoryToCreateExclusionIn = directory.Parent;
            }
            else
            {
                // For files, add a backup exclude rule inside of the file's current folder.
                var file = GetFile(ModifyPath);

                if (file == null || !file.Exists)
                {
                    return ActionResult.FailureReason("The specified file doesn't exist.".RawString());
                }

                filename = file.Name;
                DirectoryToCreateExclusionIn = file.Directory;
            }

            // Parent is null for a file system root, which is the case this guard catches.
            if (DirectoryToCreateExclusionIn == null || !DirectoryToCreateExclusionIn.Exists)
            {
                return ActionResult.FailureReason("The target exclusion directory doesn't exist. (This shouldn't be possible?)".RawString());
            }

            string BackupExcludeFile = Path.Combine(DirectoryToCreateExclusionIn.FullName, ".backupExclude");

            // Checks the exclude file itself, because the parent of an allowed directory can be
            // outside the allowed roots. For example, targeting the base directory itself would
            // put .backupExclude in the base's parent, which this check refuses.
            if (!MayAccessFileOrPath(BackupExcludeFile))
                return ActionResult.Failure;

            try
            {
                // An empty file is created first so the ReadAllLines call below always has
                // something to read.
                if (!File.Exists(BackupExcludeFile))
                    File.WriteAllText(BackupExcludeFile, "");

                var currentContents = File.ReadAllLines(BackupExcludeFile).ToList();

                // A name is removed only when Exclude is false, and List.Remove drops just its
                // first occurrence. Exclude=true appends the name without checking for an existing
                // entry. When Exclude is false and the name is absent, the file is rewritten
                // unchanged.
                if (currentContents.Contains(filename) && !Exclude)
                {
                    currentContents.Remove(filename);
                }
                else if (Exclude)
                {
                    currentContents.Add(filename);
                }

                File.WriteAllLines(BackupExcludeFile, currentContents);
            }
            catch (Exception e)
            {
                // Errors are logged and also returned as the failure reason, so the caller sees
                // the exception message.
                _log.Warning($"Unable to update backup exclusions for {ModifyPath}");
                _log.WriteException(e);

                return ActionResult.FailureReason(e.Message.RawString());
            }
            
            return ActionResult.Success;
        }

        /// <summary>
        /// Zips a directory into a sibling archive named after it, so "world" produces "world.zip"
        /// next to it. The method returns a running task right away, and the archive is built and
        /// saved on a background thread.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CreateArchive)]
        public ActionResult CreateArchive(string PathToArchive)
        {
            if (!_settings.Security.AllowArchiveOperations)
                return ActionResult.AccessDenied;

            if (!MayAccessFileOrPath(PathToArchive))
                return ActionResult.AccessDenied;

            var target = GetFile(PathToArchive + ".zip");

            // The method refuses to overwrite an existing archive; the caller must move or delete
            // it first.
            if (target.Exists)
                return ActionResult.FailureReason("An archive with the same name as this directory already exists. You need to move, rename or delete it before creating a new one.".RawString());

            var task = _tasks.CreateTask("Creating Archive", target.Name, false, false, false);
            task.ProgressPercent = 0;
            var fullDir = GetDirectory(PathToArchive);

            // Updates progress after each written entry. With 3 of 12 entries saved, (3 / 12f) *
            // 100 = 25. The float cast keeps the division from truncating to 0.
            EventHandler<SaveProgressEventArgs> saveProgress = (sender, e) =>
            {
                if (e.EventType == ZipProgressEventType.Saving_AfterWriteEntry)
                {
                    task.ProgressPercent = (int)((e.EntriesSaved / (float)e.EntriesTotal) * 100);
                }
            };

            var zip = new ZipFile(target.FullName); // disposed by the task below when it ends
            {
                zip.SaveProgress += saveProgress;
                // Errors are raised as an event instead of thrown, with UseZip64WhenSaving
                // switching to Zip64 only when the archive size or entry count needs it.
                zip.ZipErrorAction = ZipErrorAction.InvokeErrorEvent;
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;

                // The returned task object is the caller's only way to follow progress. The
                // finally block disposes the zip on both success and failure.
                Task.Run(() =>
                {
                    try
                    {
                        zip.AddDirectory(fullDir.FullName);
                        zip.Save();

                        zip.SaveProgress -= saveProgress;

                        task.End(TaskState.Completed);
                    }
                    catch (Exception ex)
                    {
                        task.End(TaskState.Failed, ex.Message);
                    }
                    finally
                    {
                        zip.Dispose();
                    }
                });
                return task;
            }
        }

        /// <summary>
        /// Extracts a .zip into DestinationPath, or into the archive's own folder when none is
        /// given. Before each entry is written, its destination is checked, and any refused entry
        /// fails the whole task.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ExtractArchive)]
        public ActionResult ExtractArchive(string ArchivePath, string DestinationPath = null)
        {
            if (!_settings.Security.AllowArchiveOperations)
                return ActionResult.FailureReason("Archive operations have been disabled on this server.".RawString());

            var file = GetFile(ArchivePath);

            if (file == null || !file.Exists)
                return ActionResult.FailureReason("The specified zip file either does not exist, or you do not have permission to access it.".RawString());

            if (file.Extension.ToLower() != ".zip")
                return ActionResult.FailureReason("AMP can only extract .zip archives - please re-make your archive as a normal .zip archive rather than any other format.".RawString());

            // file.DirectoryName is an absolute path; GetDirectory accepts it through
            // MayAccessFileOrPath when it starts with the base full name.
            var extractLocation = DestinationPath ?? file.DirectoryName;

            var target = GetDirectory(extractLocation);

            if (target == null)
                return ActionResult.FailureReason("You do not have permission to perform file operations in the specified target directory.".RawString());

            _log.Activity($"Extracting {ArchivePath} to {DestinationPath}");

            var task = _tasks.CreateTask($"Extracting archive to {DestinationPath ?? "current directory"}...", file.Name, false, false, false);
            task.ProgressPercent = 0;

            try
            {
                var zip = new ZipFile(file.FullName); // disposed when the extraction below ends
                {
                    // The handler is declared as null first so the lambda can refer to itself to
                    // unsubscribe.
                    EventHandler<ExtractProgressEventArgs> extractProgress = null;
                    extractProgress = (sender, e) =>
                    {
                        switch (e.EventType)
                        {
                            // The entry's stored name is joined to the extract location and run
                            // through MayAccessFileOrPath. An entry name with a ".." segment is
                            // therefore refused: extraction is cancelled and the task fails with
                            // that entry named.
                            case ZipProgressEventType.Extracting_BeforeExtractEntry:
                                // Check an entry is allowed before writing
                                if (!MayAccessFileOrPath(Path.Combine(e.ExtractLocation, e.CurrentEntry.FileName)))
                                {
                                    e.Cancel = true;
                                    task.End(TaskState.Failed, $"The archive entry {e.CurrentEntry.FileName} may not be extracted there.");
                                    zip.ExtractProgress -= extractProgress;
                                }
                                break;
                            case ZipProgressEventType.Extracting_EntryBytesWritten:
                                // Progress is per entry, so it restarts for each file. For
                                // example, 512 of 2048 bytes gives 25.
                                task.ProgressPercent = (int)((e.BytesTransferred / (float)e.TotalBytesToTransfer) * 100);
                                break;
                            // Only this event marks the task complete. An extraction that was
                            // cancelled earlier never reaches it, because its task was already
                            // ended as failed.
                            case ZipProgressEventType.Extracting_AfterExtractAll:
                                task.ProgressPercent = 100;
                                task.End(TaskState.Completed);
                                zip.ExtractProgress -= extractProgress;
                                break;
                        }
                    };
                    zip.ExtractProgress += extractProgress;
                    // With InvokeErrorEvent set, per-entry errors go to Zip_ZipError instead of
                    // stopping the extraction.
                    zip.ZipError += Zip_ZipError;
                    zip.ZipErrorAction = ZipErrorAction.InvokeErrorEvent;
                    // ExtractAllAsync returns a Task. ContinueWith runs after any outcome, so the
                    // zip is disposed after both success and failure, while this method has
                    // already returned the running task.
                    zip.ExtractAllAsync(target.FullName, ExtractExistingFileAction.OverwriteSilently, task).ContinueWith(_ => zip.Dispose());
                }
            }
            catch (UnauthorizedAccessException ua)
            {
                // These handlers cover only opening the archive and wiring up events; errors that
                // occur later during the asynchronous extraction surface through the events
                // instead.
                _log.WriteException(ua);
                task.End(TaskState.Failed, "AMP does not have permission to read this archive. Check which user owns it. " + ua.Message);
            }
            catch (Exception e)
            {
                _log.WriteException(e);
                task.End(TaskState.Failed, e.Message);
            }
            
            return task;
        }

        /// <summary>
        /// Logs the error, marks the failing entry to be skipped and clears Cancel, so extraction
        /// continues with the next entry.
        /// </summary>
        void Zip_ZipError(object sender, ZipErrorEventArgs e)
        {
            _log.Error($"Error during zip extraction for {e.FileName}: {e.Exception}");
            e.CurrentEntry.ZipErrorAction = ZipErrorAction.Skip;
            e.Cancel = false;
        }

        /// <summary>
        /// With restriction on, the extension is compared without its dot and ignoring case, so
        /// ".JSON" matches an allowed "json". A file with no extension passes only if the empty
        /// string is in the list.
        /// </summary>
        bool CanUploadExtension(string ext)
        {
            if (!_settings.Security.RestrictUploadExtensions)
                return true;

            return _settings.Security.UploadableExtensions.Contains(ext.TrimStart('.'), StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Mirrors CanUploadExtension using the download list and the download flag.
        /// </summary>
        bool CanDownloadExtension(string ext)
        {
            if (!_settings.Security.RestrictDownloadExtensions)
                return true;

            return _settings.Security.DownloadableExtensions.Contains(ext.TrimStart('.'), StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Routes a path to the virtual directory service or the base directory and returns null
        /// when access is refused. "__VDS__Backups/a.zip" becomes the lookup ("Backups", "a.zip").
        /// On the local branch the access check runs before GetLocalFile, so a refusal gives null
        /// there rather than GetLocalFile's exception.
        /// </summary>
        public FileInfo GetFile(string Filename, bool throwIfNotExists = false)
        {
            var splitted = Filename.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string firstDir = splitted[0];
            FileInfo file;

            if (firstDir.StartsWith("__VDS__")) // virtual directory
            {
                // Get the virtual directory name and strip of prefix
                string VDSName = firstDir.Substring(7);
                string NewFilename = string.Join(Path.DirectorySeparatorChar.ToString(), splitted.Skip(1)); // Strip out the virtual directory name
                if (!MayAccessVDSFileOrPath(Filename)) return null;
                file = _vds.GetFile(VDSName, NewFilename);
            }
            else
            {
                if (!MayAccessFileOrPath(Filename)) return null;
                file = GetLocalFile(Filename, throwIfNotExists);
            }

            // This check matters for the virtual branch; on the local branch GetLocalFile has
            // already thrown for a missing file.
            if (throwIfNotExists && !file.Exists)
                throw new FileNotFoundException("The specified file does not exist.", Filename);

            return file;
        }

        /// <summary>
        /// Same routing as GetFile, but a missing file is reported as a failure result with a
        /// message instead of an exception. A refused path leaves file null, and that null is what
        /// gets returned.
        /// </summary>
        private ActionResult<FileInfo> GetFileInfo(string Filename)
        {
            var splitted = Filename.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string firstDir = splitted[0];

            FileInfo file = null;

            if (firstDir.StartsWith("__VDS__")) // virtual directory
            {
                // Get the virtual directory name and strip of prefix
                string VDSName = firstDir.Substring(7);
                string NewFilename = string.Join(Path.DirectorySeparatorChar.ToString(), splitted.Skip(1)); // Strip out the virtual directory name
                if (MayAccessVDSFileOrPath(Filename))
                {
                    file = _vds.GetFile(VDSName, NewFilename);
                }
            }
            else if (MayAccessFileOrPath(Filename))
            {
                file = GetLocalFile(Filename, false);
            }

            if (file != null && !file.Exists)
                return ActionResult<FileInfo>.FailureReason($"The specified file does not exist: {Filename}");

            return file;
        }

        /// <summary>
        /// Directory counterpart of GetFile. throwIfNotExists is not passed to GetLocalDirectory;
        /// the existence check below handles both branches.
        /// </summary>
        public DirectoryInfo GetDirectory(string Directory, bool throwIfNotExists = false)
        {
            var splitted = Directory.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string firstDir = splitted[0];

            DirectoryInfo directory;

            if (firstDir.StartsWith("__VDS__")) // virtual directory
            {
                // Get the virtual directory name and strip of prefix
                string VDSName = firstDir.Substring(7);
                string NewDirectory = string.Join(Path.DirectorySeparatorChar.ToString(), splitted.Skip(1)); // Strip out the virtual directory name
                if (!MayAccessVDSFileOrPath(Directory)) return null;
                directory = _vds.GetDirectory(VDSName, NewDirectory);
            }
            else
            {
                if (!MayAccessFileOrPath(Directory)) return null;
                directory = GetLocalDirectory(Directory);
            }

            if (throwIfNotExists && !directory.Exists)
                throw new FileNotFoundException("The specified directory does not exist.", Directory);

            return directory;
        }

        /// <summary>
        /// Builds a listing in this order: virtual directory roots (only when listing the root),
        /// then subdirectories, then files, each group sorted by name. A missing or refused
        /// directory yields an empty listing rather than an error.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.BrowseFiles)]
        public IEnumerable<DirectoryListing> GetDirectoryListing(string Dir)
        {
            // Replaces every forward slash with the platform separator, so on Windows
            // "world/region" becomes "world\region".
            Dir = Regex.Replace(Dir, @"[\/]", Path.DirectorySeparatorChar.ToString());
            // Empty or whitespace-only input means the base directory, since GetDirectory resolves
            // "" to the base path itself.
            bool isRootDir = string.IsNullOrWhiteSpace(Dir);

            DirectoryInfo dir = GetDirectory(Dir);

            if (dir == null || !dir.Exists)
                return Enumerable.Empty<DirectoryListing>();

            IEnumerable<FileInfo> files = dir.GetFiles();

            var backupExcludePath = Path.Combine(dir.FullName, ".backupExclude");
            IEnumerable<Regex> Exclusions = new List<Regex>();

            // Each line of the folder's .backupExclude file becomes a wildcard regex, which is
            // tested against every entry name below.
            if (File.Exists(backupExcludePath))
                Exclusions = File.ReadAllLines(backupExcludePath).Select(ModuleShared.Wildcard.ToRegex);

            // With download restriction on, files without an extension or with a disallowed one
            // are hidden from the listing entirely.
            if (_settings.Security.RestrictDownloadExtensions)
                files = files.Where(f => !string.IsNullOrWhiteSpace(f.Extension) && CanDownloadExtension(f.Extension));

            var filelist = files.Select(f => new DirectoryListing()
            {
                IsDirectory = false,
                Filename = f.Name,
                SizeBytes = f.Length,
                Modified = f.LastWriteTimeUtc,
                Created = f.CreationTimeUtc,
                IsDownloadable = f.Extension.Length > 0 && CanDownloadExtension(f.Extension),
                IsEditable = f.Extension.Length > 0 && CanUploadExtension(f.Extension),
                IsArchive = archiveFormats.Contains(f.Extension.ToLower()),
                IsExcludedFromBackups = Exclusions.Any(e => e.IsMatch(f.Name))
            }).OrderBy(l => l.Filename);

            // Directories report size 0 and are not downloadable. IsEditable and IsArchive keep
            // their default of false.
            var dirlist = dir.GetDirectories().Select(f => new DirectoryListing()
            {
                IsDirectory = true,
                Filename = f.Name,
                SizeBytes = 0,
                Modified = f.LastWriteTimeUtc,
                Created = f.CreationTimeUtc,
                IsDownloadable = false,
                IsExcludedFromBackups = Exclusions.Any(e => e.IsMatch(f.Name))
            }).OrderBy(l => l.Filename);

            var returnArray = new List<DirectoryListing>();
            
            if (isRootDir)
            {
                // Each virtual directory is listed under its dictionary key, using the root's
                // timestamps.
                var vdslist = _vds.Directories.Select(d => new DirectoryListing()
                {
                    IsDirectory = true,
                    Filename = d.Key,
                    SizeBytes = 0,
                    Modified = d.Value.LastWriteTimeUtc,
                    Created = d.Value.CreationTimeUtc,
                    IsVirtualDirectory = true
                }).OrderBy(l => l.Filename);

                returnArray.AddRange(vdslist);

                // In exclusive mode the root shows only the virtual directories, and the base
                // directory's own contents are hidden.
                if (_vds.ExclusiveMode)
                    return returnArray;
            }

            returnArray.AddRange(dirlist);
            returnArray.AddRange(filelist);

            return returnArray;
        }

        /// <summary>
        /// 32 × 1024 × 1024 bytes.
        /// </summary>
        const int maxChunkSize = 33554432; // 32megs

        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public FileChunkData GetFileChunk(string Filename, long Position, int Length)
        {
            // Reads one chunk of a file in a single stateless call. A fresh stream is opened per
            // request, seeked to Position and read once. The buffer is trimmed to the count that
            // Read returned, so the last chunk of a 100-byte file requested at Position 90 with
            // Length 64 has BytesLength 10.
            if (Length > maxChunkSize)
                throw new ArgumentOutOfRangeException("Maximum length is " + maxChunkSize);

            // The session is labelled SFTP when its originating request is an SFTP request, and
            // API Mode otherwise, including when there is no current session.
            string sessionReference = AMPSession.Current?.OriginRequest is FTPAuthProvider.SFTPRequest ? "SFTP" : "API Mode";

            // throwIfNotExists=true makes a missing file throw; a null result means the path was
            // refused.
            var InputFile = GetFile(Filename, true);

            if (InputFile == null || !CanDownloadExtension(InputFile.Extension))
                return null;

            // Only the request at offset 0 is logged, so a chunked download is recorded once.
            if (Position == 0)
            {
                _log.Activity($"Downloaded file {Filename} ({sessionReference})");
            }

            using (FileStream fileStream = InputFile.OpenRead())
            {
                fileStream.Seek(Position, SeekOrigin.Begin);
                byte[] bytes = new byte[Length];
                int r = fileStream.Read(bytes, 0, Length);
                byte[] result = new byte[r];
                Array.Copy(bytes, result, r);

                return new FileChunkData()
                {
                    Base64Data = Convert.ToBase64String(result),
                    BytesLength = r
                };
            }
        }

        /// <summary>
        /// Data is expected in the form "&lt;prefix&gt;;base64,&lt;payload&gt;". Any other shape
        /// returns silently. Delete=true starts a new upload by removing the existing file, and
        /// each call then appends its decoded bytes.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public void AppendFileChunk(string Filename, string Data, bool Delete)
        {
            var splitted = Data.Split(new[] { ";base64," }, StringSplitOptions.None);

            if (splitted.Length != 2)
                return;

            // The payload is decoded before any access check, so invalid base64 throws
            // FormatException.
            var chunkData = Convert.FromBase64String(splitted[1]);
            var file = GetFile(Filename, false);

            if (file == null || !CanUploadExtension(file.Extension))
                return;

            if (Delete)
            {
                // FileInfo.Delete does nothing when the file is absent. The upload is logged here,
                // at its first chunk, rather than when it completes.
                file.Delete();

                string sessionReference = AMPSession.Current?.OriginRequest is FTPAuthProvider.SFTPRequest ? "SFTP" : "API Mode";
                _log.Activity($"Uploaded file {Filename} ({sessionReference})");
            }

            // FileMode.Append creates the file when it is missing and always writes at its end.
            using (var append = new FileStream(file.FullName, FileMode.Append, FileAccess.Write))
            {
                append.Write(chunkData, 0, chunkData.Length);
            }
        }

        /// <summary>
        /// Reads up to ChunkSize bytes from Offset and keeps the stream open between calls in
        /// _openFileStreams. The stream is closed once a read reaches the end of the file. With a
        /// 102400-byte file, Offset 65536 and the default 65536, remainingBytes is 36864, all of it
        /// is read, and the entry is closed.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public ActionResult<string> ReadFileChunk(string Filename, long Offset, long ChunkSize = 64 * 1024)
        {
            var file = GetFile(Filename, false);

            if (file == null)
                return ActionResult<string>.FailureReason("Access denied");

            if (!CanDownloadExtension(file.Extension))
                return ActionResult<string>.FailureReason("Invalid file extension.");

            if (!file.Exists)
                return ActionResult<string>.FailureReason("File not found.");

            FileStream stream;
            lock (_openFileStreams)
            {
                if (!_openFileStreams.TryGetValue(Filename, out var entry))
                {
                    // Opened with FileShare.ReadWrite so other readers and writers can keep using
                    // the file. Read entries carry Guid.Empty as their session.
                    stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    entry = new FileStreamOccupancy(stream, DateTime.UtcNow, Guid.Empty);
                    _openFileStreams.TryAdd(Filename, entry);
                }
                else
                {
                    stream = entry.FileStream;
                    // Refreshing LastUpdate keeps the cleanup timer from closing a stream that is
                    // still being read.
                    entry.LastUpdate = DateTime.UtcNow;
                }

                // The shared stream is sought and read under the lock: another read or the cleanup timer may use it too
                var remainingBytes = stream.Length - Offset;
                // An Offset past the end makes the count negative, and the array allocation then
                // throws OverflowException.
                var bytesToRead = (int)Math.Min(ChunkSize, remainingBytes);
                var data = new byte[bytesToRead];

                // Sequential chunks continue from the current position without seeking.
                if (stream.Position != Offset)
                {
                    stream.Seek(Offset, SeekOrigin.Begin);
                }

                // A stream read up to the end of the file is closed and removed. A short read
                // leaves it open for the next call or for the timer. An empty file at offset 0
                // reads 0 of 0 bytes and is closed immediately.
                if (stream.Read(data, 0, bytesToRead) == remainingBytes)
                {
                    stream.Dispose();
                    _openFileStreams.TryRemove(Filename, out _);
                }

                return ActionResult<string>.Success(Convert.ToBase64String(data));
            }
        }

        /// <summary>
        /// One open stream with its last-use time and owning session. Its FileLock lets only one
        /// WriteFileChunk write to the stream at a time.
        /// </summary>
        private sealed class FileStreamOccupancy
        {
            public FileStreamOccupancy(FileStream FileStream, DateTime LastUpdate, Guid SessionID)
            {
                this.FileStream = FileStream;
                this.LastUpdate = LastUpdate;
                this.SessionID = SessionID;
                // A one-slot SemaphoreSlim allows awaiting, which a lock statement does not allow
                // across an await.
                FileLock = new SemaphoreSlim(1, 1);
            }

            public FileStream FileStream { get; }
            public DateTime LastUpdate { get; set; }
            public Guid SessionID { get; }
            public SemaphoreSlim FileLock { get; }
        }

        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public async Task<ActionResult> WriteFileChunk(string Filename, string Data, long Offset, bool FinalChunk)
        {
            // Writes one chunk into a per-session temporary file, kept open across calls. On
            // FinalChunk it deletes any existing target and moves the temporary file into its
            // place. For example, "world/config.yml" uploaded by session G is staged as
            // "config.yml.uploading-G" next to the target.
            var bytes = Convert.FromBase64String(Data);
            var file = GetFile(Filename);

            if (file == null)
                return ActionResult.AccessDenied;

            if (!CanUploadExtension(file.Extension))
                return ActionResult.FailureReason("Invalid file extension.");

            // Create a unique temporary filename based on the session ID
            Guid currentSessionID = AMPSession.Current?.SessionID ?? Guid.Empty;
            // Without a session, the suffix uses Guid.Empty.
            var tempFilename = file.FullName + $".uploading-{currentSessionID}";

            // Start from scratch if this is the first chunk
            if (Offset == 0 && File.Exists(tempFilename))
            {
                File.Delete(tempFilename);
            }

            FileStream fileStream;
            SemaphoreSlim fileLock;
            FileStreamOccupancy occupancy;
            // The lock covers only the lookup and creation of the dictionary entry. The write
            // itself runs under the entry's semaphore, because C# does not allow await inside a
            // lock.
            lock (_openFileStreams)
            {
                if (!_openFileStreams.ContainsKey(Filename))
                {
                    // OpenOrCreate with async I/O and FileShare.None keeps the temporary file
                    // exclusive to this upload while it stays open.
                    _openFileStreams[Filename] = new FileStreamOccupancy(
                        new FileStream(tempFilename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 4096, true),
                        DateTime.UtcNow,
                        currentSessionID);
                }
                occupancy = _openFileStreams[Filename];
                occupancy.LastUpdate = DateTime.UtcNow; // each chunk keeps the upload from the cleanup timer
                fileStream = occupancy.FileStream;
                fileLock = occupancy.FileLock;
            }

            await fileLock.WaitAsync();
            try
            {
                // The entry belongs to the session that created it, and any other session is
                // turned away until that upload finishes or times out.
                if (occupancy.SessionID != currentSessionID)
                {
                    return ActionResult.FailureReason("Another session is currently using this file.");
                }

                // Each chunk is written at the offset it states, so the chunks need not arrive
                // strictly in order.
                if (fileStream.Position != Offset)
                {
                    fileStream.Seek(Offset, SeekOrigin.Begin);
                }

                await fileStream.WriteAsync(bytes, 0, bytes.Length);

                if (FinalChunk)
                {
                    // FileInfo caches existence from the time it was created, so Refresh is needed
                    // before testing whether the target exists.
                    file.Refresh();

                    if (file.Exists)
                    {
                        file.Delete();
                    }

                    // The temporary stream must be closed before File.Move can rename the file.
                    // Removing the entry also frees the file name for later uploads.
                    lock (_openFileStreams)
                    {
                        fileStream.Dispose();
                        _openFileStreams.TryRemove(Filename, out _);
                    }

                    // File.Move throws when the destination exists, which is why the old target is
                    // deleted above.
                    System.IO.File.Move(tempFilename, file.FullName);

                    string sessionReference = AMPSession.Current?.OriginRequest is FTPAuthProvider.SFTPRequest ? "SFTP" : "API Mode";
                    _log.Activity($"Uploaded file {Filename} ({sessionReference})");
                }
            }
            finally
            {
                fileLock.Release();
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Downloads a file to the server from an external URL.
        /// </summary>
        /// <param name="Source">URL of file to download</param>
        /// <param name="TargetDirectory">Target directory to deposit the downloaded file in</param>
        /// <returns></returns>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFromURL)]
        public ActionResult DownloadFileFromURL(Uri Source, string TargetDirectory)
        {
            // The downloaded file keeps the last segment of the source path, so a source whose
            // path ends in /files/pack.zip is saved as pack.zip in the target directory.
            var targetDir = GetDirectory(TargetDirectory);
            if (targetDir == null)
                return ActionResult.AccessDenied;
            var targetFile = Path.Combine(targetDir.FullName, Source.Segments.Last());
            if (!targetDir.Exists)
                return ActionResult.FailureReason("The specified directory does not exist.");

            if (File.Exists(targetFile))
                return ActionResult.FailureReason("A file with this name already exists.");

            // The combined path is checked as a whole, so a name such as a .kvp file also needs
            // ModifyAMPConfigFiles.
            if (!MayAccessFileOrPath(targetFile))
                return ActionResult.AccessDenied;

            _log.Activity($"Downloading from {Source} to {TargetDirectory}");

            RunningTask newTask = _tasks.CreateTask("Downloading file", Source.ToString(), false, false, false);
            // The download runs in the background and reports progress through newTask, which the
            // method returns immediately.
            Task.Run(() => Utilities.DownloadFileWithProgressAsync(Source.ToString(), targetFile, newTask, true, "CaldaNix/AMP_DLM"));

            return newTask;
        }

        /// <summary>
        /// Renames a file from one name to another while staying in the same directory
        /// </summary>
        /// <param name="Filename">Original filename</param>
        /// <param name="NewFilename">New filename (with extension)</param>
        /// <returns></returns>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.RenameFiles)]
        [OptionalPermissions(FileManagerPermissions.ChangeFileExtension)]
        public ActionResult RenameFile(string Filename, string NewFilename)
        {
            // throwIfNotExists=true makes a missing source throw. The new name is joined to the
            // source's own directory, so the file stays in its folder unless the name contains
            // separators, which MayAccessFileOrPath then checks.
            var fileInfo = GetFile(Filename, true);
            if (fileInfo == null)
                return ActionResult.AccessDenied;
            var newFileName = Path.Combine(fileInfo.DirectoryName, NewFilename);

            if (File.Exists(newFileName))
                return ActionResult.FailureReason("A file with this name already exists.");

            if (!MayAccessFileOrPath(newFileName))
                return ActionResult.AccessDenied;

            var originalExtension = fileInfo.Extension.ToLower();
            var newExtension = Path.GetExtension(NewFilename).ToLower();

            // Extensions are compared in lowercase, so "A.TXT" to "a.txt" is allowed. A change
            // such as ".txt" to ".jar" needs either the server setting or the ChangeFileExtension
            // permission.
            if (!_settings.Security.AllowExtensionChange && AMPSession.Current.PermissionState(FileManagerPermissions.ChangeFileExtension) != true && originalExtension != newExtension)
            {
                return ActionResult.FailureReason("Current security settings do not permit changing a files extension.");
            }

            try
            {
                fileInfo.MoveTo(newFileName);
                _log.Activity($"Renamed {Filename} to {NewFilename}");

                return ActionResult.Success;
            }
            catch (Exception e)
            {
                return ActionResult.FailureReason($"Failed to rename file {Filename} to {NewFilename} : {e.Message}");
            }
        }

        /// <summary>
        /// Copies a file to a specified directory
        /// </summary>
        /// <param name="Origin">Original filepath</param>
        /// <param name="TargetDirectory">Target directory to copy to</param>
        /// <returns></returns>
        
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CopyFiles)]
        public ActionResult CopyFile(string Origin, string TargetDirectory) 
        {
            var origin = GetFile(Origin, true);                                         // Throws exception if not found
            if ( origin == null ) return ActionResult.AccessDenied;                     // Bail if origin isn't accessible

            // The destination is built from TargetDirectory plus the source name and sent through
            // GetFile, so a "__VDS__" target directory is also resolved and checked.
            var target = GetFile(Path.Combine(TargetDirectory, origin.Name));           // Expected destination

            if (target == null) return ActionResult.AccessDenied;                     // Bail if the target isn't accessible

            // An existing destination throws instead of returning a failure result.
            if (target.Exists)
                throw new InvalidOperationException("A file with this name already exists");

            try
            {
                origin.CopyTo(target.FullName);
                _log.Activity($"Copied {Origin} to {TargetDirectory}");

                return ActionResult.Success;
            }
            catch (Exception e)
            {
                return ActionResult.FailureReason($"Failed to copy file {Origin} to {TargetDirectory} : {e.Message}");
            }
        }

        /// <summary>
        /// Moves a file into the .trash folder
        /// </summary>
        /// <param name="Filename"></param>
        /// <returns></returns>
        [JSONMethod("Moves a file to trash, files must be trashed before they can be deleted.", "")]
        [RequiresPermissions(FileManagerPermissions.TrashFiles)]
        public ActionResult TrashFile(string Filename)
        {
            // Moves a file into .trash under the base directory, mirroring its relative path
            // there. If that spot is taken, the suffixes .0 to .99 are tried in turn. For example,
            // a second "logs/latest.log" becomes ".trash/logs/latest.log.0".
            var targetFile = GetFileInfo(Filename);
            if (!targetFile.Status) return targetFile;
            var fileInfo = targetFile.Result;

            // The trash lives under the base path for every file, including files from virtual
            // directories.
            var fulltrashpath = Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, TrashDir);

            if (!Directory.Exists(fulltrashpath))
                Directory.CreateDirectory(fulltrashpath);

            // Prefix the trash name with the full path to avoid identically named files being an issue
            var trashDest = Path.Combine(fulltrashpath, Filename);
            var trashFI = GetFile(trashDest);
            if (trashFI == null) return ActionResult.AccessDeniedReason("Files can't be moved here.");

            // After 100 taken names, the last candidate still exists, so MoveTo fails and the
            // error is returned by the catch below.
            for (int i = 0; trashFI.Exists && i < 100; i++)
            {
                string newName = $"{trashDest}.{i}";
                trashFI = GetFile(newName);
            }

            try
            {
                // The trash side has to contain the mirrored folder structure before the file can
                // be moved in.
                if (!trashFI.Directory.Exists)
                    trashFI.Directory.Create();

                fileInfo.MoveTo(trashFI.FullName);
                _log.Activity($"Trashed file {Filename}");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                return ActionResult.FailureReason(e.Message.RawString());
            }
        }

        /// <summary>
        /// Moves a directory into the .trash folder
        /// </summary>
        /// <param name="DirectoryName"></param>
        /// <returns></returns>
        [JSONMethod("Moves a directory to trash, files must be trashed before they can be deleted.", "")]
        [RequiresPermissions(FileManagerPermissions.TrashDirectories)]
        public ActionResult TrashDirectory(string DirectoryName)
        {
            // Directory version of TrashFile, with the same mirrored path and numbered suffixes. A
            // missing directory is not checked here; MoveTo then throws and the catch returns the
            // error.
            var dirInfo = GetDirectory(DirectoryName);

            if (dirInfo == null)
                return ActionResult.FailureReason("The directory either does not exist, or you do not have permission to access it.".RawString());

            var fulltrashpath = Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, TrashDir);

            if (!Directory.Exists(fulltrashpath))
                Directory.CreateDirectory(fulltrashpath);

            // Prefix the trash name with the full path to avoid identically named files being an issue
            var trashDest = Path.Combine(fulltrashpath, DirectoryName);
            var trashDirInfo = GetDirectory(trashDest);
            if (trashDirInfo == null) return ActionResult.AccessDeniedReason("Files can't be moved here.");

            for (int i = 0; trashDirInfo.Exists && i < 100; i++)
            {
                string newName = $"{trashDest}.{i}";
                trashDirInfo = GetDirectory(newName);
            }

            try
            {
                // The mirrored parent folders are created first, since MoveTo does not create
                // them.
                if (!trashDirInfo.Parent.Exists)
                    trashDirInfo.Parent.Create();
                
                dirInfo.MoveTo(trashDirInfo.FullName);
                _log.Activity($"Trashed directory {DirectoryName}");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                return ActionResult.FailureReason(e.Message.RawString());
            }
        }

        /// <summary>
        /// Empties a trash folder
        /// </summary>
        /// <param name="TrashDirectoryName"></param>
        /// <returns></returns>
        [JSONMethod("Empties a trash bin", "")]
        [RequiresPermissions(FileManagerPermissions.EmptyTrash)]
        public ActionResult EmptyTrash(string TrashDirectoryName)
        {
            // The argument is only checked for access, and GetDirectory with true throws if it is
            // missing. The directory actually deleted is always the .trash folder under the base
            // path.
            if (GetDirectory(TrashDirectoryName, true) == null)
                return ActionResult.AccessDeniedReason("You do not have permission to delete this file.".RawString());

            var fulltrashpath = Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, TrashDir);

            try
            {
                Directory.Delete(fulltrashpath, true);

                // The bool and exception are turned into results through the return type's
                // conversions.
                return true;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        /// <summary>
        /// Creates a new direcrory
        /// </summary>
        /// <param name="NewPath"></param>
        /// <returns>[NewPath]</returns>
        [JSONMethod("Creates a new directory. The parent directory must already exist.", "")]
        [RequiresPermissions(FileManagerPermissions.CreateDirectory)]
        public ActionResult CreateDirectory([NotNullOrEmpty]string NewPath)
        {
            // Creates exactly one level; "a/b" fails when "a" does not exist yet.
            var newPathDirectory = GetDirectory(NewPath);

            if (newPathDirectory == null)
                return ActionResult.AccessDenied;

            if (newPathDirectory.Exists)
                return ActionResult.FailureReason("This directory already exists");

            if (newPathDirectory.Parent.Exists)
            {
                newPathDirectory.Create();
                return ActionResult.Success;
            }

            return ActionResult.FailureReason("Part of the requested directory doesn't exist");
        }

        /// <summary>
        /// Renames a directory
        /// </summary>
        /// <param name="oldDirectory">The full path to the old directory</param>
        /// <param name="NewDirectoryName">The name component of the new directory (not the full path)</param>
        /// <returns></returns>
        [JSONMethod("Renames a directory", "")]
        [RequiresPermissions(FileManagerPermissions.RenameDirectories)]
        public ActionResult RenameDirectory([ParameterDescription("The full path to the old directory")]string oldDirectory, [ParameterDescription("The name component of the new directory (not the full path)")]string NewDirectoryName)
        {
            // The new name is joined to the old directory's parent, so a name with a ".." segment
            // is refused by MayAccessFileOrPath. A missing source surfaces as a MoveTo exception,
            // returned as a failure.
            var oldDir = GetDirectory(oldDirectory);

            if (oldDir == null)
                return ActionResult.AccessDenied;

            string newDir = Path.Combine(oldDir.Parent.FullName, NewDirectoryName);

            if (!MayAccessFileOrPath(newDir))
                return ActionResult.AccessDenied;

            if (Directory.Exists(newDir))
                return ActionResult.FailureReason($"A directory called {NewDirectoryName} already exists here.");

            try
            {
                oldDir.MoveTo(newDir);
                _log.Activity($"Renamed directory {oldDirectory} to {NewDirectoryName}");

                return ActionResult.Success;
            }
            catch (Exception e)
            {
                return ActionResult.FailureReason($"Unable to rename directory {oldDirectory} : {e.Message}");
            }
        }

        /// <summary>
        /// Direct-mode read. The first three URI segments are dropped, and the rest are URL-decoded
        /// and concatenated. Segments keep their trailing slashes, so for /p/q/world/level.dat the
        /// segments "/", "p/", "q/" are dropped, giving "world/level.dat".
        /// </summary>
        public FileInfo GetFile(Uri FilePath, IWebSession session)
        {
            if (!session.HasPermission(FileManagerPermissions.DownloadFiles))
                return null;

            string filename = string.Join("", FilePath.Segments.Skip(3).Select(WebUtility.UrlDecode));

            if (!CanDownloadExtension(Path.GetExtension(filename)))
                return null;

            _log.Activity($"Downloaded file {filename} (Direct mode)");

            return GetFile(filename);
        }

        /// <summary>
        /// Direct-mode write. It builds the path the same way as GetFile(Uri) and replaces the
        /// whole file with the stream's contents. Any exception makes it return false.
        /// </summary>
        public bool SetFile(Uri FilePath, IWebSession session, Stream Data)
        {
            if (!session.HasPermission(FileManagerPermissions.UploadFiles))
                return false;

            string filename = string.Join("", FilePath.Segments.Skip(3).Select(WebUtility.UrlDecode));

            var file = GetFile(filename);

            if (file == null)
                return false;

            if (!CanUploadExtension(file.Extension))
                return false;

            try
            {
                // Reading Length requires a seekable stream; a stream without it throws, and the
                // catch returns false.
                long FileSize = Data.Length;
                string FileSizeFriendly = Utilities.GetFriendlyFileSize(FileSize);
                _log.Activity($"Began upload of file {filename} ({FileSizeFriendly}, Direct mode)");

                DateTime Started = DateTime.UtcNow;

                // FileMode.Create truncates an existing file, so the upload always replaces the
                // whole file.
                using (FileStream outStream = file.Open(FileMode.Create, FileAccess.Write))
                {
                    Data.BufferedCopyTo(outStream);
                }

                var TimeTaken = DateTime.UtcNow.Subtract(Started);
                // The speed is bytes divided by elapsed seconds; 10,000,000 bytes in 4 seconds
                // gives 2,500,000 bytes per second before it is formatted.
                string UploadSpeed = Utilities.GetFriendlyFileSize(FileSize / TimeTaken.TotalSeconds, 2);
                _log.Activity($"Completed upload of file {filename} in {TimeTaken} ({UploadSpeed}/s)");

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
