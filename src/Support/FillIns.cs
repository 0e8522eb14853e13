/*
 * Loads optional key/value settings from a JSON file named after the calling assembly and an
 * optional suffix, then serves them by case-insensitive key with a fallback value. A missing file
 * or null content leaves the set empty, and any failure clears it and logs the exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.SimplSharp;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>A key/value pair read from a fill-ins file.</summary>
    public class FillInEntry
    {
        /// <summary>key = the key of the value.</summary>
        private string _key;
        public string key
        {
            get { return _key; }
            set { _key = value; }
        }
        private string _value;
        public string value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    public class FillIns
    {
        private readonly Dictionary<string, string> _fillIns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public FillIns(Assembly sender, string paired = "")
        {
            string path = string.Empty;

            try
            {
                // Use the sender assembly's name and the optional pairing suffix in the filename.
                string _name = sender.GetName().Name;
                string _paired = string.IsNullOrEmpty(paired) ? string.Empty : "-" + paired; 
                // For an assembly named Room and paired "A", the path is
                // /User/Program-Fill-Ins-Room-A.json; with paired empty it is
                // /User/Program-Fill-Ins-Room.json.
                path = "/User/Program-Fill-Ins-" + _name + _paired + ".json";

                // If this file does not exist, conclude that no fill-in properties were provided.
                if (!File.Exists(path))
                    return;

                var entries = JsonConvert.DeserializeObject<List<FillInEntry>>(File.ReadAllText(path));
                if (entries == null)
                    return;

                foreach (FillInEntry entry in entries)
                {
                    // Keys are trimmed, and null entries, null keys and blank keys are skipped.
                    string key = entry?.key?.Trim();
                    if (string.IsNullOrEmpty(key))
                        continue;

                    if (_fillIns.ContainsKey(key))
                    {
                        ErrorLog.Warn("FillIns - file '" + path + "' has a duplicate key that overrode the previous value for '" + key + "'.");
                    }

                    // A null value is stored as null, which getParameter then treats as absent.
                    _fillIns[key] = entry.value?.Trim();
                }
            }
            catch (Exception e)
            {
                // Clearing drops entries added before the failure, so a partly read file yields no
                // settings at all.
                _fillIns.Clear();
                ErrorLog.Exception("FillIns - file '" + path + "' failed to load.", e);
            }
        }

        public string getParameter(string key, string useInstead = "")
        {
            if (key == null)
                return useInstead;

            string fillIn;

            // The lookup key is trimmed to match the trimmed stored keys; a missing key or a
            // stored null returns useInstead.
            return _fillIns.TryGetValue(key.Trim(), out fillIn) && fillIn != null
                ? fillIn
                : useInstead;
        }
    }

}
