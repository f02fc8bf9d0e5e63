/*
 * Holds one string per operating system platform and picks the entry for the running platform
 * through PlatformValue. All entries round-trip as a single OSC value string through Value.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Rug.Osc.Reflection;
using Rug.Osc.Reflection.Serialization;

namespace OscNode.Server
{
    [OscSerializable]
    public class PlatformDependentString
    {
        [OscMember(null, "")]
        [OscValue("")]
        public string Value
        {
            // Entries are written as "Key:Value" pairs joined by ";", for example
            // "Win32NT:COM3;Unix:/dev/ttyUSB0".
            get { return string.Join(";", values.Select(value => string.Format("{0}:{1}", value.Key, value.Value))); }

            set
            {
                var vals = value.Split(new []{ ';'}, StringSplitOptions.RemoveEmptyEntries);

                values.Clear();

                foreach (var val in vals)
                {
                    var parts = val.Split(':');

                    PlatformID platformID;

                    // An entry whose key does not parse as a PlatformID, or that has no value
                    // part, is dropped. Only the text between the first and second colon is kept,
                    // and a repeated key keeps its last value.
                    if (Enum.TryParse(parts[0], out platformID) && parts.Length >= 2)
                    {
                        values[platformID] = parts[1];
                    }
                }
            }
        }
        
        public string PlatformValue
        {
            // Returns null when the running platform has no entry, so ToString can return null
            // too.
            get { return values.TryGetValue(Environment.OSVersion.Platform, out string value) ? value : null; }
            set { values[Environment.OSVersion.Platform] = value; }
        }

        private ConcurrentDictionary<PlatformID, string> values = new ConcurrentDictionary<PlatformID, string>();

        public override string ToString()
        {
            return PlatformValue;
        }
    }
}
