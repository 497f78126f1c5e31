// Stand-in for the AMP host SDK (ModuleShared): setting stores, their attributes and dynamic settings.
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    /// <summary>A module's or plugin's settings: public fields of SettingSectionStore sections.</summary>
    public abstract class SettingStore
    {
        public event EventHandler<SettingModifiedEventArgs> SettingModified;

        public void OnSettingModified(string NodeName, object OldValue, object NewValue)
        {
            SettingModified?.Invoke(this, new SettingModifiedEventArgs(NodeName, OldValue, NewValue));
        }
    }

    public abstract class SettingSectionStore { }

    public class SettingModifiedEventArgs : EventArgs
    {
        public string NodeName { get; }
        public object OldValue { get; }
        public object NewValue { get; }
        public SettingModifiedEventArgs(string NodeName, object OldValue, object NewValue)
        {
            this.NodeName = NodeName; this.OldValue = OldValue; this.NewValue = NewValue;
        }
    }

    public interface IConfigSerializer
    {
        T Load<T>(string Name = "", bool CreateIfMissing = true, T Existing = null) where T : SettingStore, new();
        void Save(SettingStore Store, string Name = "");
    }

    public class DynamicSettingSpec
    {
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string Keywords { get; set; }
        public string FieldName { get; set; }
        public string ParamFieldName { get; set; }
        public string InputType { get; set; }
        public string DefaultValue { get; set; }
        public string Special { get; set; }
        public string Suffix { get; set; }
        public bool IncludeInCommandLine { get; set; }
        public bool ExcludeFromImport { get; set; }
        public Dictionary<string, string> EnumValues { get; set; }
    }

    /// <summary>A part whose settings are described at run time (its Meta.&lt;Module&gt;.&lt;key&gt; nodes).</summary>
    public interface IDynamicSettingsProvider
    {
        IEnumerable<DynamicSettingSpec> DynamicSettingSpecs { get; }
        IDictionary<string, string> Backing { get; }
        void SaveChanges(string key, string value);
    }

    /// <summary>Actions a user can run from the console: display name to the command it sends.</summary>
    public interface ICustomUserActions
    {
        Dictionary<string, string> CustomActions { get; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class WebSettingAttribute : Attribute
    {
        public string Name, Description, InputType, FieldType, FieldSource, UnitType, ParamFieldName, Suffix, Tag, Placeholder;
        public bool Hidden, ReadOnly;
        public int Order;
        public WebSettingAttribute(string Name, string Description, bool Hidden = false, string InputType = "", string FieldType = "", string FieldSource = "",
            bool ReadOnly = false, string ParamFieldName = "", string Suffix = "", string UnitType = "", string Tag = null, int Order = 10)
        {
            this.Name = Name; this.Description = Description; this.Hidden = Hidden; this.InputType = InputType; this.FieldType = FieldType;
            this.FieldSource = FieldSource; this.ReadOnly = ReadOnly; this.ParamFieldName = ParamFieldName; this.Suffix = Suffix;
            this.UnitType = UnitType; this.Tag = Tag; this.Order = Order;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ProvisionSettingAttribute : Attribute
    {
        public string Description, FieldType, Endpoint, EndpointURI;
        public object DefaultValue;
        public ProvisionSettingAttribute(string Description, string FieldType = null, object DefaultValue = null, string Endpoint = null, string EndpointURI = null)
        {
            this.Description = Description; this.FieldType = FieldType; this.DefaultValue = DefaultValue; this.Endpoint = Endpoint; this.EndpointURI = EndpointURI;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ReservedPortRangeAttribute : Attribute
    {
        public int Range;
        public ReservedPortRangeAttribute(int Range) { this.Range = Range; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class RelatedSettingAttribute : Attribute
    {
        public string Setting;
        public RelatedSettingAttribute(string Setting) { this.Setting = Setting; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class StoreEncryptedAttribute : Attribute
    {
        public bool Encrypted;
        public StoreEncryptedAttribute(bool Encrypted = true) { this.Encrypted = Encrypted; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class StringSelectionSourceAttribute : Attribute
    {
        public Type SourceType; public string MethodName;
        public StringSelectionSourceAttribute(Type SourceType, string MethodName) { this.SourceType = SourceType; this.MethodName = MethodName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SettingsGroupNameAttribute : Attribute
    {
        public string GroupName;
        public SettingsGroupNameAttribute(string GroupName) { this.GroupName = GroupName; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class DictionaryExtendedInfoAttribute : Attribute
    {
        public string[] Info;
        public DictionaryExtendedInfoAttribute(params string[] Info) { this.Info = Info; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class RestartRequiredAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Enum)]
    public class WriteAsStringAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDisplayNameAttribute : Attribute
    {
        public string DisplayName;
        public EnumDisplayNameAttribute(string DisplayName) { this.DisplayName = DisplayName; }
    }

    public static class SelectionSources
    {
        public static IEnumerable<string> IPSelectionSource(object context, IApplicationWrapper app)
        {
            var result = new List<string> { "0.0.0.0" };
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                {
                    result.Add(ip.Address.ToString());
                }
            }
            return result;
        }
    }
}
