// Stand-in for WMI (System.Management) and the devices behind it, which these machines lack.
// The WMI repository is the JSON file named by WMI_REPOSITORY:
// { "<namespace>": { "<class>": [ { "<property>": "<text>" or true/false, ... } ] } }
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public enum PutType { UpdateOnly, CreateOnly }

    public class PutOptions
    {
        public PutType Type { get; set; }
    }

    public class ManagementObjectSearcher
    {
        readonly string scope, query;

        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            this.query = query;
        }

        // Reads the repository afresh on every call.
        public List<ManagementObject> Get()
        {
            var m = Regex.Match(query, @"^\s*SELECT \* FROM (\w+)(?: WHERE (\w+) = '([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (ManagementObject.Read()[scope] is not JsonObject ns)
                throw new ManagementException("Invalid namespace");
            if (!m.Success)
                throw new ManagementException("Invalid query");
            if (ns[m.Groups[1].Value] is not JsonArray instances)
                throw new ManagementException("Invalid class");

            var found = new List<ManagementObject>();
            for (int i = 0; i < instances.Count; i++)
            {
                if (!m.Groups[2].Success || instances[i][m.Groups[2].Value]?.ToString() == m.Groups[3].Value)
                    found.Add(new ManagementObject(scope, m.Groups[1].Value, i, instances[i].AsObject()));
            }
            return found;
        }
    }

    public class ManagementObject
    {
        readonly string scope, className;
        readonly int index;
        readonly JsonObject properties;

        internal ManagementObject(string scope, string className, int index, JsonObject properties)
        {
            this.scope = scope;
            this.className = className;
            this.index = index;
            this.properties = properties;
        }

        static string RepositoryFile => Environment.GetEnvironmentVariable("WMI_REPOSITORY");

        internal static JsonNode Read() => JsonNode.Parse(File.ReadAllText(RepositoryFile));

        public object this[string name]
        {
            get => properties[name] is JsonValue v && v.TryGetValue(out bool b) ? b : properties[name]?.ToString();
            set => properties[name] = value is bool b ? JsonValue.Create(b) : JsonValue.Create(value?.ToString());
        }

        // Writes this instance back in its place, leaving every other instance as it was.
        // Every instance here was read from the repository, so it exists and cannot be created.
        public void Put(PutOptions options)
        {
            if (options.Type == PutType.CreateOnly)
                throw new ManagementException("Already exists");
            var repository = Read();
            repository[scope][className][index] = properties.DeepClone();
            File.WriteAllText(RepositoryFile, repository.ToJsonString());
        }
    }
}
