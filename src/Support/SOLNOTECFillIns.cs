/*
 * Loads optional settings for an assembly from a JSON array of key/value objects and serves them
 * by case-insensitive key with a fallback value. A missing file leaves the lookup empty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SOLNOTEC.Support
{
    public class FillInEntry
    {
        private string _key;
        private string _value;
        public FillInEntry() { }
        public string key { get => _key; set => _key = value; }
        public string value { get => _value; set => _value = value; }
    }

    public class FillIns
    {
        private readonly Dictionary<string, string> fillIn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public FillIns(Assembly assembly, string paired = "")
        {
            string path = String.Empty;
            try
            {
                string assemblyName = assembly.GetName().Name;
                string pairing = String.IsNullOrEmpty(paired) ? String.Empty : "-" + paired;
                // An assembly named MyDriver with paired set to A reads User/MyDriver-A.json;
                // without paired it reads User/MyDriver.json.
                path = "User/" + assemblyName + pairing + ".json";
                if (!System.IO.File.Exists(path))
                    return;

                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FillInEntry>>(System.IO.File.ReadAllText(path));
                if (parsed == null)
                    return;

                foreach (FillInEntry entry in parsed)
                {
                    string key = entry?.key?.Trim();
                    if (String.IsNullOrEmpty(key))
                        continue;
                    // Keys and values are trimmed, and for duplicate keys the later entry wins.
                    if (fillIn.ContainsKey(key))
                        global::Crestron.SimplSharp.ErrorLog.Warn("FillIns - Will overwrite duplicated key(" + path + ") - key(" + key + ") found - The first value will be overwritten");
                    fillIn[key] = entry.value?.Trim();
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure discards every entry, so all lookups fall back.
                fillIn.Clear();
                global::Crestron.SimplSharp.ErrorLog.Exception("FillIns - Failure while parsing(" + path + ") FillIns ignored", ex);
            }
        }

        /// <summary>
        /// Trims the key; a null key, a missing key or a null value returns useInstead.
        /// </summary>
        public String getParameter(string key, string useInstead = "")
        {
            if (key == null)
                return useInstead;
            string value;
            if (!fillIn.TryGetValue(key.Trim(), out value) || value == null)
                return useInstead;
            return value;
        }
    }
}
