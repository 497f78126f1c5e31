/*
 * Declares file operations that report an ActionResult: copying, creating and extracting archives,
 * creating, renaming and trashing entries, listing directories, chunked reads and writes, and
 * FileInfo and DirectoryInfo lookups by path.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ionic.Zip;
using ModuleShared;

namespace FileManagerPlugin {
    public interface IVirtualFileService {
        ActionResult CopyFile(string Origin, string TargetDirectory);
        ActionResult CreateArchive(string PathToArchive);
        ActionResult CreateDirectory([NotNullOrEmpty]string NewPath);
        ActionResult ExtractArchive(string ArchivePath, string DestinationPath = null);
        IEnumerable<WebMethods.DirectoryListing> GetDirectoryListing(string Dir);
        /// <summary>
        /// A read chunk is addressed by a byte position and a length.
        /// </summary>
        WebMethods.FileChunkData GetFileChunk(string Filename, long Position, int Length);
        ActionResult RenameDirectory([ParameterDescription("The full path to the old directory")]string oldDirectory, [ParameterDescription("The name component of the new directory (not the full path)")]string NewDirectoryName);
        ActionResult RenameFile(string Filename, string NewFilename);
        ActionResult TrashDirectory(string DirectoryName);
        ActionResult TrashFile(string Filename);
        /// <summary>
        /// A write chunk carries its data as a string at an offset, and FinalChunk marks the last
        /// piece. The result comes back as a Task for callers to await.
        /// </summary>
        Task<ActionResult> WriteFileChunk(string Filename, string Data, long Offset, bool FinalChunk);
        FileInfo GetFile(string Filename, bool throwIfNotExists = false);
        DirectoryInfo GetDirectory(string Directory, bool throwIfNotExists = false);
    }
}
