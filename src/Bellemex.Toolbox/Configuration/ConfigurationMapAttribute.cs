using System;

namespace Bellemex.Toolbox.Configuration
{
	/// <summary>
	/// Maps a property to a path in the YAML or JSON configuration (for example: "Database.Port").
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ConfigurationMapAttribute : Attribute
	{
		public string Path { get; }

		/// <summary>
		/// Dot-separated segments match keys without regard to case; brackets index lists, as in
		/// "Servers[1].Host".
		/// </summary>
		public ConfigurationMapAttribute(string path)
		{
			Path = path;
		}
	}
}
