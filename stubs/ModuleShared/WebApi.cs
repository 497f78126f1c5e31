// Stand-in for the AMP host SDK (ModuleShared): API method attributes, permissions and sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethodAttribute : Attribute
    {
        public string Description, Returns;
        public JSONMethodAttribute(string Description = "", string Returns = "") { this.Description = Description; this.Returns = Returns; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class UserActionAttribute : Attribute
    {
        public string Name;
        public UserActionAttribute(string Name) { this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute : Attribute
    {
        public string Description;
        public ScheduleableTaskAttribute(string Description) { this.Description = Description; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public class ScheduleableEventAttribute : Attribute
    {
        public string Description;
        public ScheduleableEventAttribute(string Description) { this.Description = Description; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AMPDependencyAttribute : Attribute
    {
        public string[] Dependencies;
        public AMPDependencyAttribute(params string[] Dependencies) { this.Dependencies = Dependencies; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ParameterDescriptionAttribute : Attribute
    {
        public string Description;
        public ParameterDescriptionAttribute(string Description) { this.Description = Description; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class NotNullOrEmptyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class OptionalPermissionsAttribute : Attribute
    {
        public object[] Permissions;
        public OptionalPermissionsAttribute(params object[] Permissions) { this.Permissions = Permissions; }
    }

    /// <summary>The permission a method needs (see RequiresPermissions for how it is checked).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RequiresPermissionsAttribute : Attribute
    {
        public object Permission;
        public RequiresPermissionsAttribute(object Permission) { this.Permission = Permission; }
    }

    /// <summary>Permission checks: a node is "Part.Enum.Value", and "*" grants all.</summary>
    public static class RequiresPermissions
    {
        public static string NodeName(object Permission)
        {
            if (Permission is Enum e)
            {
                var type = e.GetType();
                return $"{type.Assembly.GetName().Name}.{type.Name}.{e}";
            }
            return Permission?.ToString();
        }

        /// <summary>True when a node in the list grants the permission (a trailing ".*" or "*" grants everything below it), false when a "-" node denies it, else null.</summary>
        public static bool? CalculatePermissionState(object Permission, IEnumerable<string> Permissions)
        {
            var node = NodeName(Permission);
            var list = Permissions?.ToList() ?? new List<string>();
            bool Grants(string p) => p == "*" || p.Equals(node, StringComparison.OrdinalIgnoreCase)
                || (p.EndsWith(".*") && node.StartsWith(p.Substring(0, p.Length - 1), StringComparison.OrdinalIgnoreCase));
            if (list.Where(p => p.StartsWith("-")).Any(p => Grants(p.Substring(1)))) { return false; }
            if (list.Any(Grants)) { return true; }
            return null;
        }
    }

    public interface IWebSession
    {
        Guid SessionID { get; }
        string Source { get; }
        string Username { get; }
        List<string> Permissions { get; }
        Guid? RemoteAuthToken { get; }
        bool HasPermission(object Permission);
        bool? PermissionState(object Permission);
        /// <summary>The request that opened the session (an API call, or a login through another channel such as SFTP).</summary>
        m.Http.IHttpRequest OriginRequest => null;
    }

    /// <summary>An API session: the user and their permission nodes. Current is the session of the running API call.</summary>
    public class AMPSession : IWebSession
    {
        private static readonly AsyncLocal<IWebSession> current = new AsyncLocal<IWebSession>();
        public static IWebSession Current { get => current.Value; set => current.Value = value; }

        public Guid SessionID { get; set; } = Guid.NewGuid();
        public string Source { get; set; } = "";
        public string Username { get; set; } = "";
        public List<string> Permissions { get; set; } = new List<string>();
        public Guid? RemoteAuthToken { get; set; }
        public m.Http.IHttpRequest OriginRequest { get; set; }

        public bool? PermissionState(object Permission) => RequiresPermissions.CalculatePermissionState(Permission, Permissions);
        public bool HasPermission(object Permission) => PermissionState(Permission) == true;
    }

    /// <summary>Handles files sent or fetched directly through the host's web server.</summary>
    public interface IWSTransferHandler
    {
        System.IO.FileInfo GetFile(Uri FilePath, IWebSession session);
        bool SetFile(Uri FilePath, IWebSession session, System.IO.Stream Data);
    }

    public class JSONRawResponse
    {
        public string Data { get; set; }
        public JSONRawResponse(string Data) { this.Data = Data; }
        public JSONRawResponse(object Value) : this(Newtonsoft.Json.JsonConvert.SerializeObject(Value)) { }
    }

    public class ErrorResponse
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public ErrorResponse() { }
        public ErrorResponse(string Title, string Message) { this.Title = Title; this.Message = Message; }
    }

    /// <summary>A string that is logged or shown as it is.</summary>
    public class RawString
    {
        public string Value { get; }
        public RawString(string Value) { this.Value = Value; }
        public static explicit operator RawString(string s) => new RawString(s);
        public static implicit operator string(RawString r) => r?.Value;
        public override string ToString() => Value;
    }
}
