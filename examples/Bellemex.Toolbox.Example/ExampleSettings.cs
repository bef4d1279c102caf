using System.Collections.Generic;
using Bellemex.Toolbox.Configuration;

namespace Bellemex.Toolbox.Example
{
	/// <summary>
	/// Settings bound from the command line, the environment and the configuration files.
	/// </summary>
	public sealed class ExampleSettings
	{
		/// <summary>
		/// Get fills this from the highest-ranked source present: parameter, then environment
		/// variable, then file.
		/// </summary>
		[ConfigurationMap("Database.Host"), ParameterMap("--host"), EnvironmentMap("EXAMPLE_DB_HOST")]
		public string Host { get; set; } = string.Empty;

		[ConfigurationMap("Database.Port"), ParameterMap("--port")]
		public int Port { get; set; }

		[ConfigurationMap("Mode"), EnvironmentMap("EXAMPLE_MODE")]
		public RunMode Mode { get; set; }

		[ConfigurationMap("Servers")]
		public List<string> Servers { get; set; } = new();
	}
}
