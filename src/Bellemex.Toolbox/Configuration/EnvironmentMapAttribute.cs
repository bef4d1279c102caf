using System;

namespace Bellemex.Toolbox.Configuration
{
	/// <summary>
	/// Maps a property to an environment variable (for example: "APP_PORT").
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class EnvironmentMapAttribute : Attribute
	{
		public string VariableName { get; }

		/// <summary>
		/// A value from this variable outranks file values but not a command-line parameter.
		/// </summary>
		public EnvironmentMapAttribute(string variableName)
		{
			VariableName = variableName;
		}
	}
}
