/*
 * These tests exercise BellemexConfiguration. Each test writes YAML, JSON or text files into its
 * own temporary folder and builds a configuration from command-line arguments, files and
 * environment dictionaries. It then reads values back by dotted, indexed paths whose case does not
 * matter. The expected order of precedence is command line, then environment, then files. xUnit
 * creates a fresh instance for each test, so every test gets a new folder, and Dispose deletes
 * that folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Bellemex.Toolbox.Configuration;
using Xunit;

namespace Bellemex.Toolbox.Tests
{
	public sealed class BellemexConfigurationTests : IDisposable
	{
		/// <summary>
		/// The folder is created per test instance. Every file made by Write lands here, so one
		/// recursive delete removes them all.
		/// </summary>
		private readonly string _folder = Directory.CreateTempSubdirectory("bellemex-").FullName;

		public void Dispose()
		{
			Directory.Delete(_folder, recursive: true);
		}

		/// <summary>
		/// Returns the full path, which the tests pass either after a file switch or to
		/// AddYamlFile/AddJsonFile.
		/// </summary>
		private string Write(string name, string content)
		{
			string path = Path.Combine(_folder, name);
			File.WriteAllText(path, content);
			return path;
		}

		[Fact]
		public void CommandLineParametersAreReadBackAndBeatFiles()
		{
			string yaml = Write("app.yaml", "port: 80\nname: file\n");
			// The arguments mix the "=" form, the separate-value form and a bare "--verbose" flag
			// that has no value after it.
			var configuration = new BellemexConfiguration(new[] { "--Port=9000", "--yaml", yaml, "--Name", "cli", "--verbose" });

			Assert.Equal(9000, configuration.GetValue<int>("port"));
			Assert.Equal("cli", configuration.GetValue<string>("NAME"));
			// A bare flag reads as true, and a flag that was never given reads as false.
			Assert.True(configuration.GetValue<bool>("verbose"));
			Assert.False(configuration.GetValue<bool>("quiet"));
		}

		[Fact]
		public void FilesNamedOnTheCommandLineAreLoadedAndMerged()
		{
			string first = Write("first.yaml", "shared: first\nonlyFirst: a\n");
			string second = Write("second.yml", "shared: second\n");
			string json = Write("app.json", "{\"fromJson\": \"j\"}");
			string config = Write("config.json", "{\"fromConfig\": \"c\"}");
			// --yaml, --json and --config each name a file to load, and --yaml accepts both the
			// separate-value form and the "=" form.
			var configuration = new BellemexConfiguration(new[] { "--yaml", first, "--yaml=" + second, "--json", json, "--config", config });

			// second.yml is loaded after first.yaml, so its shared value wins, while onlyFirst
			// still comes from the first file.
			Assert.Equal("second", configuration.GetValue<string>("shared"));
			Assert.Equal("a", configuration.GetValue<string>("onlyFirst"));
			Assert.Equal("j", configuration.GetValue<string>("fromJson"));
			Assert.Equal("c", configuration.GetValue<string>("fromConfig"));
			// With --config, the file format follows the extension, so a .yml file is read as
			// YAML.
			Assert.Equal("second", new BellemexConfiguration(new[] { "--config", second }).GetValue<string>("shared"));

			string text = Write("app.txt", "shared: text\n");
			// Both an unsupported .txt extension and a missing file must surface as exactly
			// BellemexConfigurationException.
			Assert.Throws<BellemexConfigurationException>(() => new BellemexConfiguration(new[] { "--config", text }));
			Assert.Throws<BellemexConfigurationException>(() => new BellemexConfiguration(new[] { "--config", Path.Combine(_folder, "missing.yaml") }));
		}

		[Fact]
		public void YamlFileGivesNestedMapsAndLists()
		{
			// The YAML holds a nested map, a list of maps and a flow-style list.
			string yaml = Write("app.yaml", "database:\n  port: 5432\nservers:\n  - host: one\n  - host: two\ntags: [a, b]\n");
			var configuration = new BellemexConfiguration().AddYamlFile(yaml);

			// Dots step into nested maps and [n] selects a list item, so "Servers[1].Host"
			// resolves to "two".
			Assert.Equal(5432, configuration.GetValue<int>("Database.Port"));
			Assert.Equal("two", configuration.GetValue<string>("Servers[1].Host"));
			Assert.Equal("b", configuration.GetValue<string>("tags[1]"));
			Assert.Equal(new List<string> { "a", "b" }, configuration.GetValue<List<string>>("tags"));
			// Index 2 is past the end of the two-item list, so the lookup yields null instead of
			// throwing.
			Assert.Null(configuration.GetValue<string>("Servers[2].Host"));
		}

		[Fact]
		public void JsonFileGivesNumbersBooleansObjectsAndArrays()
		{
			string json = Write("app.json", "{\"database\": {\"port\": 5432, \"ssl\": true}, \"servers\": [{\"host\": \"one\"}, {\"host\": \"two\"}], \"ports\": [1, 2], \"ratio\": 1.5}");
			var configuration = new BellemexConfiguration().AddJsonFile(json);
			// Switching the current culture to a comma decimal separator checks that "ratio" still
			// reads as 1.5 whatever culture is active.
			var decimalComma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			decimalComma.NumberFormat.NumberDecimalSeparator = ",";
			var previous = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = decimalComma;
			try
			{
				Assert.Equal(1.5, configuration.GetValue<double>("ratio"));
			}
			finally
			{
				// The culture is restored in finally, so a failed assertion cannot leave it
				// changed for later code on this thread.
				CultureInfo.CurrentCulture = previous;
			}

			Assert.Equal(5432, configuration.GetValue<int>("Database.Port"));
			Assert.Equal(new List<int> { 1, 2 }, configuration.GetValue<List<int>>("ports"));
			Assert.True(configuration.GetValue<bool>("Database.Ssl"));
			Assert.Equal("two", configuration.GetValue<string>("Servers[1].Host"));
			// Truncated JSON must also be reported as BellemexConfigurationException.
			Assert.Throws<BellemexConfigurationException>(() => configuration.AddJsonFile(Write("broken.json", "{")));
		}

		[Fact]
		public void EnvironmentVariablesBeatFileValues()
		{
			string yaml = Write("app.yaml", "level: file\nother: file\n");
			Environment.SetEnvironmentVariable("BELLEMEX_TEST_OTHER", "process");
			var configuration = new BellemexConfiguration()
				.AddYamlFile(yaml)
				.AddEnvironmentVariables(new Dictionary<string, string> { ["level"] = "env" })
				.AddEnvironmentVariables();

			// The dictionary's "level" overrides the file value. The process variable set above is
			// found under a lowercase key. "other" keeps its file value because no environment key
			// matches it.
			Assert.Equal("env", configuration.GetValue<string>("level"));
			Assert.Equal("process", configuration.GetValue<string>("bellemex_test_other"));
			Assert.Equal("file", configuration.GetValue<string>("other"));
		}

		private enum Mode { Off, Fast }

		/// <summary>
		/// Servers are bound item by item, and each item's Host path is resolved relative to that
		/// item.
		/// </summary>
		private sealed class Server
		{
			[ConfigurationMap("Host")]
			public string Host { get; set; } = string.Empty;
		}

		private sealed class Settings
		{
			[ConfigurationMap("Database.Host"), ParameterMap("--host"), EnvironmentMap("APP_HOST")]
			public string Host { get; set; } = string.Empty;

			[ConfigurationMap("Database.Port"), EnvironmentMap("APP_PORT")]
			public int Port { get; set; }

			[ConfigurationMap("Database.Name")]
			public string Name { get; set; } = string.Empty;

			[ConfigurationMap("Timeout")]
			public int Timeout { get; set; }

			[ConfigurationMap("Mode")]
			public Mode Mode { get; set; }

			[ParameterMap("--verbose")]
			public bool Verbose { get; set; }

			[ConfigurationMap("Ports")]
			public List<int> Ports { get; set; } = new();

			[ConfigurationMap("Servers")]
			public List<Server> Servers { get; set; } = new();
		}

		[Fact]
		public void GetBindsAttributesInPriorityOrder()
		{
			string yaml = Write("app.yaml", "database:\n  host: yaml\n  port: 1\n  name: yamlname\nmode: fast\nports: [1, 2]\nservers:\n  - host: one\n  - host: two\n");
			string json = Write("app.json", "{\"database\": {\"name\": \"jsonname\"}, \"timeout\": 30}");
			// Host is supplied by --host, APP_HOST and database.host together, so the result shows
			// which source ranks highest.
			var configuration = new BellemexConfiguration(new[] { "--host", "cli", "--verbose", "--yaml", yaml, "--json", json })
				.AddEnvironmentVariables(new Dictionary<string, string> { ["APP_HOST"] = "env", ["APP_PORT"] = "2" });

			var settings = configuration.Get<Settings>();

			Assert.Equal("cli", settings.Host);
			// Port has no ParameterMap, so APP_PORT=2 beats the YAML port of 1.
			Assert.Equal(2, settings.Port);
			// Both files set database.name, and the YAML value is expected even though --json
			// comes after --yaml in the arguments.
			Assert.Equal("yamlname", settings.Name);
			// timeout exists only in the JSON file, so values from the two files are merged.
			Assert.Equal(30, settings.Timeout);
			// The YAML holds the lowercase "fast", so enum binding must ignore case.
			Assert.Equal(Mode.Fast, settings.Mode);
			Assert.True(settings.Verbose);
			Assert.Equal(new List<int> { 1, 2 }, settings.Ports);
			Assert.Equal(new[] { "one", "two" }, settings.Servers.ConvertAll(s => s.Host));
		}

		[Fact]
		public void GetRequiredValueThrowsWhenMissingOrEmpty()
		{
			var configuration = new BellemexConfiguration()
				.AddEnvironmentVariables(new Dictionary<string, string> { ["present"] = "yes", ["empty"] = "", ["zero"] = "0" });

			Assert.Equal("yes", configuration.GetRequiredValue<string>("present"));
			// A zero value counts as present, while the missing and empty keys below throw.
			Assert.Equal(0, configuration.GetRequiredValue<int>("zero"));
			Assert.Throws<BellemexConfigurationException>(() => configuration.GetRequiredValue<int>("missing"));
			Assert.Throws<BellemexConfigurationException>(() => configuration.GetRequiredValue<string>("empty"));
			Assert.Throws<BellemexConfigurationException>(() => configuration.GetRequiredValue<string>("missing"));
		}

		[Fact]
		public void DisposeClearsWhatWasLoaded()
		{
			string yaml = Write("app.yaml", "name: file\n");
			var configuration = new BellemexConfiguration(new[] { "--port", "1" }).AddYamlFile(yaml);

			configuration.Dispose();

			// After Dispose, both the command-line and the file values are gone, and lookups
			// return null rather than throwing.
			Assert.Null(configuration.GetValue<string>("port"));
			Assert.Null(configuration.GetValue<string>("name"));
		}
	}
}
