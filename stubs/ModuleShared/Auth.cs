// Stand-in for the AMP host core (GSMyAdmin.Authentication, GSMyAdmin.Remote, m.Http): sign-in types the parts call.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ModuleShared;

namespace GSMyAdmin.Authentication
{
    public enum AuthenticationResult { Allowed, Denied, TwoFactorRequired, AccountDisabled, PasswordExpired, Banned }

    public class AuthenticationResultInfo
    {
        public AuthenticationResult Result { get; set; }
        public string Reason { get; set; }
        public List<string> Permissions { get; set; } = new List<string>();
        public IWebSession Session { get; set; }
    }

    public interface IAuthenticationProvider
    {
        Task<AuthenticationResultInfo> Authenticate(m.Http.IHttpRequest Request, string Username, string Password, string Token, bool RememberMe);
        bool IsIPBanned(IPAddress Address);
        void BanIP(IPAddress Address);
        void ClearBans();
    }

    /// <summary>The host's sign-in, not rebuilt: it knows no users and refuses every login; bans are kept in memory.</summary>
    public class HostAuthenticationProvider : IAuthenticationProvider
    {
        private readonly HashSet<IPAddress> bans = new HashSet<IPAddress>();

        public Task<AuthenticationResultInfo> Authenticate(m.Http.IHttpRequest Request, string Username, string Password, string Token, bool RememberMe)
        {
            return Task.FromResult(new AuthenticationResultInfo { Result = AuthenticationResult.Denied, Reason = "No users in this host" });
        }

        public bool IsIPBanned(IPAddress Address) { lock (bans) { return bans.Contains(Address); } }
        public void BanIP(IPAddress Address) { lock (bans) { bans.Add(Address); } }
        public void ClearBans() { lock (bans) { bans.Clear(); } }
    }

    public class AuthRoleSummary
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public List<string> Permissions { get; set; }
    }

    public class UserInfo
    {
        public Guid ID { get; set; }
        public string Username { get; set; }
        public string EmailAddress { get; set; }
        public bool Disabled { get; set; }
        public List<Guid> Roles { get; set; }
    }
}

namespace GSMyAdmin.Remote
{
    /// <summary>The kind of AMP instance a remote target is.</summary>
    public enum RemoteTargetType { Controller, Target }
}

namespace m.Http
{
    public enum Method { GET, POST, PUT, DELETE, HEAD, OPTIONS }

    public interface IHttpRequest
    {
        IPEndPoint RemoteEndPoint { get; }
        bool IsSecureConnection { get; }
        Method Method { get; }
        Uri Url { get; }
        string Path { get; }
        string Query { get; }
        IReadOnlyDictionary<string, string> Headers { get; }
        string ContentType { get; }
        System.IO.Stream Body { get; }
        IReadOnlyDictionary<string, string> PathVariables { get; }
    }
}
