// Stand-in for the Rebex File Server library (paid licence): the SFTP/SCP server's types, its events and the file-system-provider base. It runs no SSH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Rebex.Net;

namespace Rebex.Net.Servers
{
    public enum FileServerProtocol { Sftp, Scp }

    /// <summary>An SFTP/SCP server. Start checks the licence, which always refuses, so it never listens.</summary>
    public class FileServer
    {
        private readonly List<(IPEndPoint EndPoint, FileServerProtocol Protocol)> bindings = new List<(IPEndPoint, FileServerProtocol)>();

        public ServerSettings Settings { get; } = new ServerSettings();
        public List<SshPrivateKey> Keys { get; } = new List<SshPrivateKey>();

        public event EventHandler<ConnectingEventArgs> Connecting;
        public event EventHandler<AuthenticationEventArgs> Authentication;
        public event EventHandler<ShellCommandEventArgs> ShellCommand;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        public void Bind(IPEndPoint EndPoint, FileServerProtocol Protocol) => bindings.Add((EndPoint, Protocol));

        public void Start()
        {
            Licensing.Check();
        }
    }

    public class ServerSettings
    {
        public SshParameters SshParameters { get; } = new SshParameters();
        public string ShellWelcomeMessage { get; set; }
        public string ShellSystemType { get; set; }
        public string ShellHostName { get; set; }
        public bool UseNativeFilesystem { get; set; }
    }

    /// <summary>One client's connection.</summary>
    public class ServerSession
    {
        public ServerSession(IPEndPoint ClientEndPoint, string ClientSoftwareIdentifier)
        {
            this.ClientEndPoint = ClientEndPoint;
            this.ClientSoftwareIdentifier = ClientSoftwareIdentifier;
        }

        public IPEndPoint ClientEndPoint { get; }
        public string ClientSoftwareIdentifier { get; }
        public string UserName { get; internal set; }
        public object Context { get; set; }

        /// <summary>Messages sent to the client (an SSH banner); kept here.</summary>
        public List<string> Messages { get; } = new List<string>();

        public void SendMessage(string Message) => Messages.Add(Message);
    }

    public class ConnectingEventArgs : EventArgs
    {
        public ConnectingEventArgs(IPAddress ClientAddress) { this.ClientAddress = ClientAddress; }

        public IPAddress ClientAddress { get; }
        public bool Accept { get; set; } = true;
    }

    /// <summary>A login: accepted with a user (and its file system) or rejected.</summary>
    public class AuthenticationEventArgs : EventArgs
    {
        public AuthenticationEventArgs(ServerSession Session, string UserName, string Password, SshPublicKey Key = null)
        {
            this.Session = Session;
            this.UserName = UserName;
            this.Password = Password;
            this.Key = Key;
        }

        public ServerSession Session { get; }
        public string UserName { get; }
        public string Password { get; }
        public SshPublicKey Key { get; }
        public EndPoint ClientEndPoint => Session.ClientEndPoint;
        public IPAddress ClientAddress => Session.ClientEndPoint.Address;
        public string ClientSoftwareIdentifier => Session.ClientSoftwareIdentifier;
        public object Context { get => Session.Context; set => Session.Context = value; }

        public FileServerUser User { get; private set; }
        public bool Rejected { get; private set; }

        public void Accept(FileServerUser User, object Context)
        {
            this.User = User;
            Session.UserName = User.Name;
            Session.Context = Context;
        }

        public void Reject() => Rejected = true;
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(ServerSession Session, Exception Error)
        {
            this.Session = Session;
            this.Error = Error;
        }

        public ServerSession Session { get; }
        public Exception Error { get; }
    }

    /// <summary>A shell command: the handler writes a reply and sets ExitCode, or sets Action for the server to run with the command's arguments.</summary>
    public class ShellCommandEventArgs : EventArgs
    {
        private readonly TextWriter output;

        public ShellCommandEventArgs(ServerSession Session, string Command, TextWriter Output)
        {
            this.Session = Session;
            this.Command = Command;
            output = Output;
        }

        public ServerSession Session { get; }
        public string Command { get; }
        public int ExitCode { get; set; }
        public Func<string[], SshConsole, int> Action { get; set; }

        public void WriteLine(string Text) => output.WriteLine(Text);
    }

    /// <summary>The shell's console: its current folder ("/" is the user's root) and output.</summary>
    public class SshConsole
    {
        private readonly TextWriter output;

        public SshConsole(string CurrentPath, TextWriter Output)
        {
            this.CurrentPath = CurrentPath;
            output = Output;
        }

        public string CurrentPath { get; }

        public void WriteLine(string Text) => output.WriteLine(Text);

        public void Clear() => output.Write("\u001b[2J\u001b[H");
    }

    public class FileServerUser
    {
        public FileServerUser(string Name, string Password)
        {
            this.Name = Name;
        }

        public string Name { get; }
        public FileSystemProvider FileSystem { get; private set; }

        /// <summary>Sets the user's file system; VirtualRoot (a folder inside it to show as "/") is not used by this stand-in.</summary>
        public void SetFileSystem(FileSystemProvider FileSystem, string VirtualRoot)
        {
            this.FileSystem = FileSystem;
        }
    }

    public class FileSystemItem
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public long Length { get; set; }
        public DateTime Modified { get; set; }
    }

    /// <summary>
    /// The file system a user sees through SFTP/SCP; paths are "/"-separated with "/" the user's root.
    /// The server turns an exception from an operation into a failure status for the client.
    /// </summary>
    public abstract class FileSystemProvider
    {
        public abstract IEnumerable<FileSystemItem> GetItems(string DirectoryPath);

        /// <summary>Reads up to Length bytes at Offset; fewer at the end of the file.</summary>
        public abstract byte[] Read(string FilePath, long Offset, int Length);

        /// <summary>Writes Data at Offset; Final is set when the client closes the file.</summary>
        public abstract void Write(string FilePath, long Offset, byte[] Data, bool Final);

        public abstract void CreateDirectory(string DirectoryPath);

        public abstract void Delete(string Path);

        /// <summary>Renames a file or folder within its folder.</summary>
        public abstract void Rename(string Path, string NewName);
    }
}
