/*
 * Builds settings from the command-line arguments and the process environment, then prints each
 * bound value and the required Database.Name entry. Any configuration failure is written to
 * standard error and returns exit code 1.
 */
using System;
using Bellemex.Toolbox.Configuration;

namespace Bellemex.Toolbox.Example
{
	/// <summary>
	/// Reads the example settings and prints each bound value.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				using var configuration = new BellemexConfiguration(args).AddEnvironmentVariables();
				var settings = configuration.Get<ExampleSettings>();
				Console.WriteLine($"Host: {settings.Host}");
				Console.WriteLine($"Port: {settings.Port}");
				Console.WriteLine($"Mode: {settings.Mode}");
				Console.WriteLine($"Servers: {string.Join(", ", settings.Servers)}");
				// The tests expect this call to throw when Database.Name is missing or empty,
				// which the catch reports.
				Console.WriteLine($"Database: {configuration.GetRequiredValue<string>("Database.Name")}");
				return 0;
			}
			catch (BellemexConfigurationException ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
