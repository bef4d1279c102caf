using System;

namespace Bellemex.Toolbox.Configuration
{
	/// <summary>
	/// Maps a property to a command-line parameter (for example: "--port").
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ParameterMapAttribute : Attribute
	{
		public string ArgumentName { get; }

		/// <summary>
		/// Include the leading dashes. Both "--port 80" and "--port=80" work, and a bare flag reads
		/// as true.
		/// </summary>
		public ParameterMapAttribute(string argumentName)
		{
			ArgumentName = argumentName;
		}
	}
}
