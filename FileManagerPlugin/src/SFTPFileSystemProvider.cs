/*
 * Maps SFTP server calls onto the virtual file service on behalf of one web session. Each public
 * operation first goes through Begin, which sets the ambient session, trims slashes and may check
 * a permission. A refused permission is written to the audit log before an
 * UnauthorizedAccessException is thrown. File operations also require the service to return a file
 * for the path, and Check logs any failed service result and rethrows it as an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.Net.Servers;
using ModuleShared;

namespace FileManagerPlugin {
	// The file system an SFTP user sees: the file service's folders under the user's session, with the user's permissions.
	// Virtual directories appear at the root as __VDS__<name>, the way the file service names them.
	internal class SFTPFileSystemProvider : FileSystemProvider {
		/// <summary>
		/// Put in front of the name of each listed entry flagged as a virtual directory, so "maps"
		/// is shown as "__VDS__maps".
		/// </summary>
		private const string VDSPrefix = "__VDS__";

		private readonly IWebSession session;
		private readonly IVirtualFileService vfs;
		private readonly IAuditLog audit;
		private readonly ILogger log;

		public SFTPFileSystemProvider(IWebSession session, IVirtualFileService vfs, IAuditLog audit, ILogger log) {
			this.session = session;
			this.vfs = vfs;
			this.audit = audit;
			this.log = log;
		}

		public override IEnumerable<FileSystemItem> GetItems(string DirectoryPath) {
			// The browse permission is checked before existence, so a user without it gets the
			// permission error rather than a not-found.
			var path = Begin(DirectoryPath, WebMethods.FileManagerPermissions.BrowseFiles);
			var directory = vfs.GetDirectory(path);

			if (directory == null || !directory.Exists)
				throw new DirectoryNotFoundException($"No such directory: {DirectoryPath}");

			// ToList runs the projection inside this call rather than when the SFTP server later
			// enumerates the result.
			return vfs.GetDirectoryListing(path).Select(l => new FileSystemItem {
				Name = l.IsVirtualDirectory ? VDSPrefix + l.Filename : l.Filename,
				IsDirectory = l.IsDirectory,
				Length = l.SizeBytes,
				Modified = l.Modified
			}).ToList();
		}

		public override byte[] Read(string FilePath, long Offset, int Length) {
			var path = Begin(FilePath, WebMethods.FileManagerPermissions.DownloadFiles);
			// A path the service returns no file for is refused as access denied rather than
			// reported as missing.
			RequireFile(path);

			var chunk = vfs.GetFileChunk(path, Offset, Length);

			// A null chunk is taken as the service refusing this type of file.
			if (chunk == null)
				throw new UnauthorizedAccessException("Downloading this type of file is not permitted.");

			// The service hands chunk data back as base64, and it is decoded here to raw bytes for
			// the SFTP server.
			return Convert.FromBase64String(chunk.Base64Data);
		}

		public override void Write(string FilePath, long Offset, byte[] Data, bool Final) {
			var path = Begin(FilePath, WebMethods.FileManagerPermissions.UploadFiles);
			RequireFile(path);
			// Data goes to the service base64-encoded, with Final passed through unchanged; Check
			// turns a failed result into an IOException carrying the service's reason.
			Check(vfs.WriteFileChunk(path, Convert.ToBase64String(Data), Offset, Final).UnwrapTask(), "write", FilePath);
		}

		public override void CreateDirectory(string DirectoryPath) {
			var path = Begin(DirectoryPath, WebMethods.FileManagerPermissions.CreateDirectory);
			Check(vfs.CreateDirectory(path), "create directory", DirectoryPath);
		}

		public override void Delete(string Path) {
			// No permission is given here because the one required depends on whether the path is
			// a directory, which is checked below.
			var path = Begin(Path, null);

			// Anything that is not an existing directory takes the file branch, so a missing path
			// passes the TrashFiles check and then fails in RequireFile.
			if (vfs.GetDirectory(path)?.Exists == true) {
				Require(WebMethods.FileManagerPermissions.TrashDirectories, path);
				Check(vfs.TrashDirectory(path), "delete", Path);
			} else {
				Require(WebMethods.FileManagerPermissions.TrashFiles, path);
				RequireFile(path);
				Check(vfs.TrashFile(path), "delete", Path);
			}
		}

		public override void Rename(string Path, string NewName) {
			// Uses the same directory-or-file split as Delete, with the rename permissions.
			var path = Begin(Path, null);

			if (vfs.GetDirectory(path)?.Exists == true) {
				Require(WebMethods.FileManagerPermissions.RenameDirectories, path);
				Check(vfs.RenameDirectory(path, NewName), "rename", Path);
			} else {
				Require(WebMethods.FileManagerPermissions.RenameFiles, path);
				RequireFile(path);
				Check(vfs.RenameFile(path, NewName), "rename", Path);
			}
		}

		// Acts as the session's user and turns "/a/b" into the file service's "a/b".
		private string Begin(string SftpPath, WebMethods.FileManagerPermissions? Permission) {
			// Sets the ambient session so the file service calls that follow act as this SFTP
			// user, which is why every operation starts here.
			AMPSession.Current = session;
			// For example, "/a/b/" becomes "a/b", while "/" and null both become "", the root.
			var path = (SftpPath ?? "").Trim('/');

			if (Permission != null)
				Require(Permission.Value, path);

			return path;
		}

		private void Require(WebMethods.FileManagerPermissions Permission, string Path) {
			if (session.HasPermission(Permission))
				return;

			audit.AddAuditLogEntry(Permission, $"SFTP user {session.Username} was refused {Permission} on /{Path}");
			throw new UnauthorizedAccessException($"You do not have permission to do this ({Permission}).");
		}

		private void RequireFile(string Path) {
			if (vfs.GetFile(Path) == null)
				throw new UnauthorizedAccessException($"Access to /{Path} is denied.");
		}

		private void Check(ActionResult Result, string Operation, string Path) {
			if (Result.Status)
				return;

			log.Activity($"SFTP {Operation} of {Path} failed for {session.Username}: {Result.Reason}");
			// When the service gives no reason, a generic message is used instead, for example
			// "Unable to delete a/b".
			throw new IOException(Result.Reason ?? $"Unable to {Operation} {Path}");
		}
	}
}
