using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using YamlDotNet.Serialization;

namespace Bellemex.Toolbox.Configuration
{
	/// <summary>
	/// Modern configuration system for Bellemex.Toolbox.
	/// Allows loading configuration from multiple sources:
	/// - CLI parameters (highest priority)
	/// - YAML/JSON files specified in CLI
	/// - File defaults and environment variables
	/// </summary>
	public sealed class BellemexConfiguration : IDisposable
	{
		private bool _disposed;
		private readonly Dictionary<string, string> _cliParameters = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, object> _yamlContent = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, object> _jsonContent = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, string> _environmentVariables = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Creates a new configuration instance completely decoupled from the rest of the framework.
		/// </summary>
		public BellemexConfiguration()
		{
		}

		/// <summary>
		/// Creates a new configuration instance with console parameters.
		/// </summary>
		/// <param name="args">The command line arguments.</param>
		public BellemexConfiguration(string[] args)
		{
			AddConsoleParameters(args);
		}

		/// <summary>
		/// Adds and parses CLI parameters. If --yaml, --json, or --config parameters are found,
		/// they are immediately loaded so their values become available for all subsequent Get() calls.
		/// </summary>
		public BellemexConfiguration AddConsoleParameters(string[] args)
		{
			// Files load after all arguments are parsed, so file switches may appear anywhere.
			// Each call reloads every file named so far.
			ParseCommandLineArgs(args);
			LoadFilesFromCliArguments();
			return this;
		}

		/// <summary>
		/// Adds content from a YAML file directly to the current configuration.
		/// </summary>
		public BellemexConfiguration AddYamlFile(string yamlFilePath)
		{
			LoadYamlFile(yamlFilePath, throwIfNotFound: true);
			return this;
		}

		/// <summary>
		/// Adds content from a JSON file directly to the current configuration.
		/// </summary>
		public BellemexConfiguration AddJsonFile(string jsonFilePath)
		{
			LoadJsonFile(jsonFilePath, throwIfNotFound: true);
			return this;
		}

		/// <summary>
		/// Adds environment variables to the configuration.
		/// </summary>
		public BellemexConfiguration AddEnvironmentVariables()
		{
			var envVars = Environment.GetEnvironmentVariables();
			foreach (DictionaryEntry entry in envVars)
			{
				// Keys are case-insensitive, so variables differing only in case collapse into one
				// entry. Later calls overwrite earlier values.
				string key = entry.Key?.ToString() ?? string.Empty;
				if (!string.IsNullOrEmpty(key))
				{
					_environmentVariables[key] = entry.Value?.ToString() ?? string.Empty;
				}
			}
			return this;
		}

		/// <summary>
		/// Adds environment variables to the configuration.
		/// </summary>
		public BellemexConfiguration AddEnvironmentVariables(IDictionary<string, string> variables)
		{
			foreach (var kvp in variables)
			{
				if (!string.IsNullOrEmpty(kvp.Key))
				{
					_environmentVariables[kvp.Key] = kvp.Value ?? string.Empty;
				}
			}
			return this;
		}

		/// <summary>
		/// Gets a strongly typed configuration object using attributes for mapping.
		/// </summary>
		public T Get<T>() where T : new()
		{
			var config = new T();
			PopulateConfigurationObject(config);
			return config;
		}

		/// <summary>
		/// Gets a configuration value by path (for example: "Database.ConnectionString").
		/// CLI parameters take precedence when the key matches without dot separators.
		/// </summary>
		public T? GetValue<T>(string name)
		{
			// The CLI key is the lowercased name without leading dashes, so "--Port" and "port"
			// hit the same entry. The environment lookup below uses the name as given, so a dotted
			// name only matches a variable spelled with the dot.
			string normalizedName = NormalizeCliArgumentName(name.TrimStart('-'));

			// CLI arguments take precedence as direct overrides
			if (_cliParameters.TryGetValue(normalizedName, out var cliValue) &&
				TryConvertCliValue(cliValue, typeof(T), out var converted))
			{
				return (T)converted!;
			}

			// Check environment variables (case-insensitive match)
			if (_environmentVariables.TryGetValue(name, out var envValue) &&
				TryConvertValue(envValue, typeof(T), out var envConverted))
			{
				return (T)envConverted!;
			}

			// Search in YAML document by normalized path
			string normalizedPath = NormalizePath(name);
			// YAML is searched before JSON, so a key present in both resolves to the YAML value
			// even when the JSON file was listed later. A value that fails conversion falls
			// through to the next source.
			var yamlValue = GetValueFromDocument(_yamlContent, normalizedPath);
			if (yamlValue != null && TryConvertValue(yamlValue, typeof(T), out var yamlConverted))
			{
				return (T)yamlConverted!;
			}

			// Then JSON
			var jsonValue = GetValueFromDocument(_jsonContent, normalizedPath);
			if (jsonValue != null && TryConvertValue(jsonValue, typeof(T), out var jsonConverted))
			{
				return (T)jsonConverted!;
			}

			return default;
		}

		/// <summary>
		/// Gets a required configuration value. Throws BellemexConfigurationException if not found.
		/// </summary>
		public T GetRequiredValue<T>(string name)
		{
			var value = GetValue<T>(name);
			// GetValue returns default for a missing value type, so 0 or false alone cannot tell
			// "absent" from a real zero. The second lookup as string makes that distinction, and
			// an empty string also counts as missing.
			if (value is null || (value is string s && string.IsNullOrEmpty(s)) || (typeof(T).IsValueType && GetValue<string>(name) is null))
			{
				throw new BellemexConfigurationException($"Required configuration value '{name}' was not found.");
			}
			return value;
		}

		/// <summary>
		/// Loads files (YAML, JSON, or config) that were specified on the command line.
		/// </summary>
		private void LoadFilesFromCliArguments()
		{
			// Process --yaml arguments (allows multiple YAML files)
			foreach (var yamlArg in GetAllCliArgumentValues("--yaml"))
			{
				// All YAML files load before any JSON file, whatever their order on the command
				// line. Within one store a later file overrides an earlier one's keys through
				// MergeDictionaries.
				LoadYamlFile(yamlArg, throwIfNotFound: true);
			}

			// Process --json arguments (allows multiple JSON files)
			foreach (var jsonArg in GetAllCliArgumentValues("--json"))
			{
				LoadJsonFile(jsonArg, throwIfNotFound: true);
			}

			// Process --config (auto-detect by extension)
			foreach (var configArg in GetAllCliArgumentValues("--config"))
			{
				if (configArg.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase) ||
					configArg.EndsWith(".yml", StringComparison.OrdinalIgnoreCase))
				{
					LoadYamlFile(configArg, throwIfNotFound: true);
				}
				else if (configArg.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
				{
					LoadJsonFile(configArg, throwIfNotFound: true);
				}
				else
				{
					// An unknown extension stops loading, and files already merged stay in place.
					throw new BellemexConfigurationException($"Config file '{configArg}' has unsupported extension. Use .yaml, .yml, or .json.");
				}
			}
		}

		/// <summary>
		/// Gets all values for a CLI argument that may have been specified multiple times.
		/// Returns them in the order they were added.
		/// </summary>
		private List<string> GetAllCliArgumentValues(string argName)
		{
			string normalized = NormalizeCliArgumentName(argName);
			var results = new List<string>();

			// Collect the argument itself and its numbered repetitions
			foreach (var kvp in _cliParameters)
			{
				// Matches the base key and the numbered copies written by ParseCommandLineArgs.
				// Empty values, such as a bare --yaml flag, are skipped.
				if (kvp.Key.StartsWith(normalized + "_") || kvp.Key == normalized)
				{
					if (!string.IsNullOrEmpty(kvp.Value))
					{
						results.Add(kvp.Value);
					}
				}
			}

			return results;
		}

		/// <summary>
		/// Gets the first CLI value for an argument, or null if not found.
		/// </summary>
		private string? GetCliArgumentValue(string argName)
		{
			string normalized = NormalizeCliArgumentName(argName);
			if (_cliParameters.TryGetValue(normalized, out var value))
			{
				return value;
			}
			return null;
		}

		/// <summary>
		/// Parses CLI arguments in the form --key=value or --key value.
		/// Supports multiple file arguments by allowing --yaml, --json, --config to appear multiple times.
		/// </summary>
		private void ParseCommandLineArgs(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string arg = args[i];

				// Check for --key or --key=value format
				if (arg.StartsWith("--") && arg.Length > 2)
				{
					// Only tokens starting with "--" and longer than it are read. A bare "--" and
					// tokens not consumed as a value are ignored.
					string content = arg.Substring(2);

					// Format: --key=value
					int equalIndex = content.IndexOf('=');
					// Splits at the first '=', so "--conn=a=b" stores "a=b".
					if (equalIndex >= 0)
					{
						string key = content.Substring(0, equalIndex);
						string value = content.Substring(equalIndex + 1);
						var argName = NormalizeCliArgumentName(key);

						// Check if this is a file argument that might have multiple values
						if (_cliParameters.ContainsKey(argName))
						{
							// If already exists, append to list (for multi-file support)
							if (IsFileArgument(key))
							{
								int suffix = 1;
								// Repeated --yaml, --json or --config values get numbered keys:
								// "--yaml a --yaml b --yaml c" stores yaml=a, yaml_1=b, yaml_2=c.
								// Any other repeated key keeps only its last value.
								while (_cliParameters.ContainsKey(argName + "_" + suffix))
									suffix++;
								_cliParameters[argName + "_" + suffix] = value;
							}
							else
							{
								_cliParameters[argName] = value;
							}
						}
						else
						{
							_cliParameters[argName] = value;
						}
						continue;
					}

					// Format: --key value (value follows)
					if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
					{
						// Reached only when the next token does not start with "--". "--level -5"
						// therefore takes "-5" as the value, while "--verbose --debug" makes both
						// flags.
						string key = content;
						var argName = NormalizeCliArgumentName(key);

						if (_cliParameters.ContainsKey(argName))
						{
							if (IsFileArgument(key))
							{
								int suffix = 1;
								while (_cliParameters.ContainsKey(argName + "_" + suffix))
									suffix++;
								_cliParameters[argName + "_" + suffix] = args[i + 1];
							}
							else
							{
								_cliParameters[argName] = args[i + 1];
							}
						}
						else
						{
							_cliParameters[argName] = args[i + 1];
						}
						i++; // Skip next argument since it's the value
					}
					else
					{
						// Format: --flag (boolean)
						_cliParameters[NormalizeCliArgumentName(content)] = string.Empty;
					}
				}
			}
		}

		/// <summary>
		/// Determines if an argument is a file argument that can appear multiple times.
		/// </summary>
		private static bool IsFileArgument(string argName)
		{
			return argName.Equals("yaml", StringComparison.OrdinalIgnoreCase) ||
				   argName.Equals("json", StringComparison.OrdinalIgnoreCase) ||
				   argName.Equals("config", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Normalizes a CLI argument name by removing dashes and converting to lowercase.
		/// </summary>
		private static string NormalizeCliArgumentName(string name)
		{
			return name.TrimStart('-').ToLowerInvariant();
		}

		/// <summary>
		/// Normalizes a path by converting dot separators to the : notation.
		/// </summary>
		private static string NormalizePath(string path)
		{
			// Colon is the separator SplitPath splits on, so a key whose own name contains a dot
			// cannot be reached by path.
			return path.Replace('.', ':');
		}

		/// <summary>
		/// Populates a configuration object by reflecting its properties and looking for attributes.
		/// </summary>
		private void PopulateConfigurationObject(
			object instance,
			Dictionary<string, object>? yamlDoc = null,
			Dictionary<string, object>? jsonDoc = null)
		{
			var yamlDict = yamlDoc ?? _yamlContent;
			var jsonDict = jsonDoc ?? _jsonContent;

			// Non-public properties are included. A property needs at least one mapping attribute
			// to be considered.
			var properties = instance.GetType().GetProperties(
				BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

			foreach (var prop in properties)
			{
				var configMapAttr = prop.GetCustomAttribute<ConfigurationMapAttribute>();
				var paramMapAttr = prop.GetCustomAttribute<ParameterMapAttribute>();
				var envMapAttr = prop.GetCustomAttribute<EnvironmentMapAttribute>();

				if (configMapAttr == null && paramMapAttr == null && envMapAttr == null)
					continue;

				object? valueToSet = null;
				bool fromCli = false;
				bool fromEnv = false;

				// CLI has absolute priority
				if (paramMapAttr != null)
				{
					var argName = NormalizeCliArgumentName(paramMapAttr.ArgumentName.TrimStart('-'));
					if (_cliParameters.TryGetValue(argName, out var cliValue) &&
						TryConvertCliValue(cliValue, prop.PropertyType, out var converted))
					{
						valueToSet = converted;
						fromCli = true;
					}
				}

				// Environment variables second
				if (!fromCli && envMapAttr != null &&
					_environmentVariables.TryGetValue(envMapAttr.VariableName, out var envValue) &&
					TryConvertValue(envValue, prop.PropertyType, out var envConverted))
				{
					valueToSet = envConverted;
					fromEnv = true;
				}

				// File values last (config file defaults)
				if (!fromCli && !fromEnv && configMapAttr != null)
				{
					string normalizedPath = NormalizePath(configMapAttr.Path);
					// JSON is consulted only when the path is absent from YAML. A YAML value that
					// fails conversion leaves the property unset rather than falling back to JSON.
					object? fileValue = GetValueFromDocument(yamlDict, normalizedPath);
					if (fileValue == null)
					{
						fileValue = GetValueFromDocument(jsonDict, normalizedPath);
					}

					if (fileValue != null && TryConvertValue(fileValue, prop.PropertyType, out var fileConverted))
					{
						valueToSet = fileConverted;
					}
				}

				// Only non-null values are written, so the instance's own defaults survive when no
				// source matches.
				if (valueToSet != null)
				{
					prop.SetValue(instance, valueToSet);
				}
			}
		}

		/// <summary>
		/// Normalizes a dictionary to use case-insensitive keys.
		/// </summary>
		private Dictionary<string, object> NormalizeDictionaryKeys(Dictionary<string, object> dict)
		{
			// Keys that differ only in case collapse into one entry, and the last one enumerated
			// wins.
			var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (var kvp in dict)
			{
				// Handle nested dictionaries
				if (kvp.Value is Dictionary<string, object> nestedDict)
				{
					result[kvp.Key] = NormalizeDictionaryKeys(nestedDict);
				}
				// Handle YamlDotNet-specific dictionary types
				else if (kvp.Value is IDictionary dictionary)
				{
					// YamlDotNet returns nested mappings with object keys. Turning the keys into
					// strings here keeps path lookup working on Dictionary<string, object>.
					var nestedResult = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
					foreach (DictionaryEntry entry in dictionary)
					{
						string entryKey = entry.Key?.ToString() ?? string.Empty;
						object entryValue = entry.Value ?? string.Empty;

						// Recursively convert if the value is another dictionary
						if (entryValue is IDictionary nestedIDict)
						{
							nestedResult[entryKey] = NormalizeDictionaryKeys(
								ConvertToStringKeyDictionary(nestedIDict));
						}
						else if (entryValue is IList listValue)
						{
							nestedResult[entryKey] = NormalizeList(listValue);
						}
						else
						{
							nestedResult[entryKey] = entryValue;
						}
					}
					result[kvp.Key] = nestedResult;
				}
				else if (kvp.Value is IList list)
				{
					result[kvp.Key] = NormalizeList(list);
				}
				else
				{
					// Null scalars become an empty string, so a key written with no value still
					// resolves, and it reads as "" for a string target.
					result[kvp.Key] = kvp.Value ?? string.Empty;
				}
			}
			return result;
		}

		/// <summary>
		/// Converts an IDictionary to a Dictionary<string, object>.
		/// </summary>
		private Dictionary<string, object> ConvertToStringKeyDictionary(IDictionary dict)
		{
			var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (DictionaryEntry entry in dict)
			{
				result[entry.Key?.ToString() ?? string.Empty] = entry.Value ?? string.Empty;
			}
			return result;
		}

		/// <summary>
		/// Normalizes a list by processing nested dictionaries and recursively processing each element.
		/// </summary>
		private List<object> NormalizeList(IList list)
		{
			var result = new List<object>();
			foreach (var item in list)
			{
				// Handle dictionary items
				if (item is IDictionary dict)
				{
					result.Add(NormalizeDictionaryKeys(ConvertToStringKeyDictionary(dict)));
				}
				// Handle nested lists
				else if (item is IList nestedList)
				{
					result.Add(NormalizeList(nestedList));
				}
				// Handle other values
				else
				{
					result.Add(item ?? string.Empty);
				}
			}
			return result;
		}

		/// <summary>
		/// Gets a value from a document by dotted path.
		/// </summary>
		private object? GetValueFromDocument(Dictionary<string, object> document, string path)
		{
			if (string.IsNullOrEmpty(path)) return null;

			object? current = document;

			foreach (var part in SplitPath(path))
			{
				if (current == null) return null;

				// Handle array indexing like Items[0]
				if (part.IsArrayIndex)
				{
					// Index parts apply only to List<object>, the shape NormalizeList and
					// ConvertJsonElementList produce. A non-numeric or out-of-range index ends the
					// lookup with null. On a dictionary the bracket text is used as a key, so
					// "Map[key]" reads Map:key.
					if (current is List<object> list)
					{
						if (int.TryParse(part.Name, out var index) && index >= 0 && index < list.Count)
						{
							current = list[index];
							continue;
						}
						return null;
					}
				}

				// Handle dictionary lookup
				if (current is Dictionary<string, object> dict)
				{
					if (!TryGetValueCaseInsensitive(dict, part.Name, out current))
					{
						return null;
					}
					continue;
				}

				return null;
			}

			return current;
		}

		/// <summary>
		/// Case-insensitive dictionary lookup helper.
		/// </summary>
		private static bool TryGetValueCaseInsensitive(Dictionary<string, object> dict, string key, out object? value)
		{
			// The first lookup uses the dictionary's own comparer. The scan matters only for a
			// dictionary built with a case-sensitive one.
			if (dict.TryGetValue(key, out value))
				return true;

			foreach (var kvp in dict)
			{
				if (kvp.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
				{
					value = kvp.Value;
					return true;
				}
			}
			value = null;
			return false;
		}

		/// <summary>
		/// Split a path into its constituent parts, handling array indexing like Items[0].
		/// </summary>
		private PathPart[] SplitPath(string path)
		{
			// "Servers:Items[0]:Name" yields Servers, Items, [0], Name. Empty segments from "a::b"
			// or a leading ':' are dropped, and a ':' inside brackets stays part of the index.
			var parts = new List<PathPart>();
			int start = 0;
			bool inBrackets = false;
			int bracketStart = -1;

			for (int i = 0; i < path.Length; i++)
			{
				char c = path[i];

				if (c == '[')
				{
					if (i > start)
					{
						parts.Add(new PathPart(path.Substring(start, i - start), false));
					}
					inBrackets = true;
					bracketStart = i;
				}
				else if (c == ']')
				{
					if (inBrackets && bracketStart >= 0)
					{
						var index = path.Substring(bracketStart + 1, i - bracketStart - 1);
						parts.Add(new PathPart(index, isArrayIndex: true));
						inBrackets = false;
						start = i + 1;
					}
				}
				else if (c == ':' && !inBrackets)
				{
					if (i > start)
					{
						parts.Add(new PathPart(path.Substring(start, i - start), false));
					}
					start = i + 1;
				}
			}

			if (start < path.Length)
			{
				parts.Add(new PathPart(path.Substring(start), false));
			}

			return parts.ToArray();
		}

		/// <summary>
		/// Attempts to convert a value to the target type.
		/// </summary>
		private bool TryConvertValue(object? value, Type targetType, out object? result)
		{
			result = null;
			if (value is null) return false;

			// Every value is converted through its invariant-culture text. A double 3 becomes "3"
			// and parses as int, while 3.5 becomes "3.5" and fails an int target.
			var str = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

			if (targetType == typeof(string))
			{
				result = str;
				return true;
			}

			if (targetType.IsEnum)
			{
				// Names match case-insensitively. Enum.TryParse also accepts numeric text, even
				// when no member has that value.
				if (Enum.TryParse(targetType, str, ignoreCase: true, out result))
					return true;
				return false;
			}

			if (targetType.IsGenericType &&
				targetType.GetGenericTypeDefinition() == typeof(List<>))
			{
				var elementType = targetType.GetGenericArguments()[0];
				// Only List<T> targets are handled here. Arrays and other collection types go to
				// the type converter.
				return TryConvertListValue(value, elementType, targetType, out result);
			}

			try
			{
				var converter = System.ComponentModel.TypeDescriptor.GetConverter(targetType);
				result = converter.ConvertFromInvariantString(str);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Converts a CLI value to the target type; a bare --flag reads as true for a bool target.
		/// </summary>
		private bool TryConvertCliValue(string cliValue, Type targetType, out object? result)
		{
			// An empty CLI value comes from a bare --flag or "--key=". Only a bool target turns it
			// into true; other types convert the empty text as it is.
			return TryConvertValue(cliValue.Length == 0 && targetType == typeof(bool) ? bool.TrueString : cliValue, targetType, out result);
		}

		/// <summary>
		/// Converts a value to a list of the specified element type.
		/// </summary>
		private bool TryConvertListValue(object? value, Type elementType, Type listType, out object? result)
		{
			result = null;
			// A list target needs a list in the file. A scalar or a CLI string never converts to
			// one.
			if (value is not List<object> sourceList)
			{
				return false;
			}

			// Handle string lists
			if (elementType == typeof(string))
			{
				result = sourceList.ConvertAll(x => x?.ToString() ?? string.Empty);
				return true;
			}

			// Handle primitive and simple types
			if (elementType.IsPrimitive || elementType == typeof(decimal) ||
				elementType == typeof(double) || elementType == typeof(float))
			{
				var newList = Activator.CreateInstance(listType) as IList;
				if (newList != null)
				{
					// Elements that fail conversion are dropped, so [1, "x", 3] gives List<int> {
					// 1, 3 }.
					foreach (var item in sourceList)
					{
						if (TryConvertValue(item, elementType, out var converted))
						{
							newList.Add(converted);
						}
					}
					result = newList;
					return true;
				}
				return false;
			}

			// Handle complex types (dictionaries that can be instantiated)
			var resultListType = typeof(List<>).MakeGenericType(elementType);
			var resultList = Activator.CreateInstance(resultListType);
			var addMethod = resultListType.GetMethod("Add");

			// Only dictionary items are mapped and any other item is skipped, so scalars read into
			// a non-primitive element type give an empty list. Each element type needs a
			// parameterless constructor.
			foreach (var item in sourceList)
			{
				if (item is Dictionary<string, object> dict)
				{
					var instance = Activator.CreateInstance(elementType);
					if (instance != null)
					{
						// The item dictionary serves as both documents, so ConfigurationMap paths
						// on the element type are relative to the item. CLI and environment
						// mappings still read the global stores.
						PopulateConfigurationObject(instance, dict, dict);
						addMethod?.Invoke(resultList, new[] { instance });
					}
				}
			}

			result = resultList;
			return resultList != null;
		}

		/// <summary>
		/// Loads YAML configuration from a file.
		/// </summary>
		private void LoadYamlFile(string yamlFilePath, bool throwIfNotFound = true)
		{
			if (string.IsNullOrEmpty(yamlFilePath)) return;

			// An empty path is ignored even when throwIfNotFound is set. The not-found exception
			// is raised outside the try, so it is not wrapped a second time.
			if (!File.Exists(yamlFilePath))
			{
				if (throwIfNotFound)
					throw new BellemexConfigurationException($"YAML file not found: {yamlFilePath}");
				return;
			}

			try
			{
				var yamlContent = File.ReadAllText(yamlFilePath);
				var deserializer = new DeserializerBuilder()
					.IgnoreUnmatchedProperties()
					.Build();

				// An empty file deserializes to null and adds nothing.
				var document = deserializer.Deserialize<Dictionary<string, object>>(yamlContent);
				if (document != null)
				{
					var normalizedDocument = NormalizeDictionaryKeys(document);
					MergeDictionaries(_yamlContent, normalizedDocument);
				}
			}
			catch (Exception ex)
			{
				throw new BellemexConfigurationException($"Error loading YAML file '{yamlFilePath}': {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Loads JSON configuration from a file.
		/// </summary>
		private void LoadJsonFile(string jsonFilePath, bool throwIfNotFound = true)
		{
			if (string.IsNullOrEmpty(jsonFilePath)) return;

			if (!File.Exists(jsonFilePath))
			{
				if (throwIfNotFound)
					throw new BellemexConfigurationException($"JSON file not found: {jsonFilePath}");
				return;
			}

			try
			{
				var content = File.ReadAllText(jsonFilePath);
				// The root must be a JSON object. An array or scalar root fails here and is
				// reported with the file path.
				var document = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(content);
				if (document != null)
				{
					var dict = ConvertJsonElementDictionary(document);
					var normalizedDict = NormalizeDictionaryKeys(dict);
					MergeDictionaries(_jsonContent, normalizedDict);
				}
			}
			catch (Exception ex)
			{
				throw new BellemexConfigurationException($"Error loading JSON file '{jsonFilePath}': {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Converts a Dictionary<string, JsonElement> to a mutable Dictionary<string, object>.
		/// </summary>
		private Dictionary<string, object> ConvertJsonElementDictionary(Dictionary<string, JsonElement> dict)
		{
			var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (var kvp in dict)
			{
				result[kvp.Key] = ConvertJsonElement(kvp.Value);
			}
			return result;
		}

		/// <summary>
		/// Converts a JsonElement to an object type that can be manipulated at runtime.
		/// </summary>
		private object ConvertJsonElement(JsonElement element)
		{
			// A JSON null falls to the default arm and becomes the text "null", not a missing
			// value. Every number becomes a double, so integers above 2^53 lose precision.
			return element.ValueKind switch
			{
				JsonValueKind.Object => ConvertJsonElementDictionary(
					JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(element.GetRawText())!),
				JsonValueKind.Array => ConvertJsonElementList(element),
				JsonValueKind.True => true,
				JsonValueKind.False => false,
				JsonValueKind.Number => element.GetDouble(),
				JsonValueKind.String => element.GetString() ?? string.Empty,
				_ => element.GetRawText()
			};
		}

		/// <summary>
		/// Converts a JsonElement array to an object list.
		/// </summary>
		private List<object> ConvertJsonElementList(JsonElement element)
		{
			var list = new List<object>();
			foreach (var item in element.EnumerateArray())
			{
				list.Add(ConvertJsonElement(item));
			}
			return list;
		}

		/// <summary>
		/// Merges source dictionary into target dictionary.
		/// </summary>
		private static void MergeDictionaries(Dictionary<string, object> target, Dictionary<string, object> source)
		{
			foreach (var kvp in source)
			{
				if (target.TryGetValue(kvp.Key, out var existingValue))
				{
					// If both are dictionaries, merge recursively
					if (existingValue is Dictionary<string, object> existingDict &&
						kvp.Value is Dictionary<string, object> newDict)
					{
						// Nested mappings merge key by key and anything else is replaced whole.
						// {Db:{Host:a,Port:1}} then {Db:{Port:2}} gives {Db:{Host:a,Port:2}}, and
						// lists are never concatenated.
						MergeDictionaries(existingDict, newDict);
						continue;
					}
				}
				// Otherwise, override the value
				target[kvp.Key] = kvp.Value;
			}
		}

		public void Dispose()
		{
			// Repeated calls do nothing. Afterwards the stores are empty, so GetValue returns
			// default.
			if (_disposed) return;
			_disposed = true;
			_cliParameters.Clear();
			_yamlContent.Clear();
			_jsonContent.Clear();
			_environmentVariables.Clear();
		}

		/// <summary>
		/// Represents a part of a path, which can be either a name or an array index.
		/// </summary>
		private sealed class PathPart
		{
			public string Name { get; }
			public bool IsArrayIndex { get; }

			public PathPart(string name, bool isArrayIndex)
			{
				Name = name;
				IsArrayIndex = isArrayIndex;
			}
		}
	}
}
