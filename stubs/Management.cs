// Stand-in for the part of System.Management that Window.Play calls, compiled in place of the real
// assembly where Windows Management Instrumentation is not there (Mono on Linux). It answers
// Win32_Process queries from /proc: a process's Name is the file name of the first word of its
// command line, and "WHERE Name='a' OR Name='b'" keeps the processes with one of those names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match from = Regex.Match(query, @"\bFROM\s+Win32_Process\b(.*)$", RegexOptions.IgnoreCase);
            if (!from.Success)
            {
                throw new NotSupportedException("Only Win32_Process is answered here: " + query);
            }
            HashSet<string> names = new HashSet<string>(Regex.Matches(from.Groups[1].Value, @"\bName\s*=\s*'([^']*)'", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Groups[1].Value), StringComparer.OrdinalIgnoreCase);
            ManagementObjectCollection found = new ManagementObjectCollection();
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                string[] words;
                try
                {
                    words = File.ReadAllText(Path.Combine(dir, "cmdline"), Encoding.UTF8).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (IOException)
                {
                    continue; // the process ended meanwhile
                }
                string name = words.Length > 0 ? Path.GetFileName(words[0]) : "";
                if (words.Length > 0 && (names.Count == 0 || names.Contains(name)))
                {
                    found.Add(new ManagementObject(new Dictionary<string, object> { { "Name", name }, { "CommandLine", string.Join(" ", words) } }));
                }
            }
            return found;
        }

        public void Dispose()
        {
        }
    }
}
