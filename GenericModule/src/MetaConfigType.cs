/*
 * String constants naming the supported metaconfig formats; nameof makes each value equal its
 * field name, so ini is "ini".
 */
namespace GenericModule
{
	public static class MetaConfigType
	{
		public const string auto = nameof(auto);
		public const string ini = nameof(ini);
		public const string kvp = nameof(kvp);
		public const string json = nameof(json);
		public const string jsonkvp = nameof(jsonkvp);
		public const string xml = nameof(xml);
		public const string template = nameof(template);
	}
}
