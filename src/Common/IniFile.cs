/*
 * Loads an INI-style text file into an in-memory map of sections to key/value pairs, serves string
 * and converted struct reads and string writes, and saves the map back to the same path. The
 * constructor parses the file once through SetStrings. Later reads and writes touch only memory
 * until UpdateFile rebuilds the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace crs.Common
{
    public class IniFile
    {
        /// <summary>
        /// The outer key is the section name and the inner map holds that section's keys. Both
        /// ignore case, so [Main] and [MAIN] share one section.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _sectName2SecValues =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);

        public IniFile(string fileName)
        {
            FileName = fileName;
            // A missing file leaves the map empty but keeps FileName, so a later UpdateFile
            // creates the file there.
            if (!File.Exists(fileName)) return;

            var lines = new List<string>(File.ReadAllLines(fileName, Encoding.Default));
            SetStrings(lines);
        }

        public string FileName { get; private set; }

        /// <summary>
        /// Returns the existing section if there is one, so a repeated header or a write merges
        /// into it instead of failing on a duplicate key.
        /// </summary>
        private Dictionary<string, string> AddSection(string sectionName)
        {
            Dictionary<string, string> v;
            if (!_sectName2SecValues.TryGetValue(sectionName, out v))
            {
                v = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                _sectName2SecValues.Add(sectionName, v);
            }

            return v;
        }

        public string ReadString(string sectionName, string keyName, string defValue)
        {
            var s = ReadString(sectionName, keyName);
            // An empty value counts as absent, so a key written as "Port=" yields defValue.
            return !string.IsNullOrEmpty(s) ? s : defValue;
        }

        public string ReadString(string sectionName, string keyName)
        {
            Dictionary<string, string> values;
            if (!_sectName2SecValues.TryGetValue(sectionName, out values)) return null;

            if (values.ContainsKey(keyName))
            {
                return values[keyName];
            }

            return null;
        }

        public void WriteValue<T>(string sectionName, string keyName, T value)
        {
            Dictionary<string, string> v;
            if (!_sectName2SecValues.TryGetValue(sectionName, out v))
            {
                v = AddSection(sectionName);
            }

            // Replaces any existing value. Nothing reaches disk until UpdateFile.
            v[keyName] = value.ToString();
        }

        public T ReadValue<T>(string sectionName, string keyName) where T : struct
        {
            return ReadValue(sectionName, keyName, default(T));
        }

        public T ReadValue<T>(string sectionName, string keyName, T defValue) where T : struct
        {
            var s = ReadString(sectionName, keyName);
            // For example, ReadValue<int>("Main", "Port", 80) returns 80 when the key is missing
            // or empty, and otherwise converts the text.
            return string.IsNullOrEmpty(s) ? defValue : (T) ChangeType(s, typeof(T));
        }

        /// <summary>
        /// Tries Convert.ChangeType first. On failure it applies a fallback for the target type and
        /// rethrows the original exception when none succeeds.
        /// </summary>
        private static object ChangeType(object propVal, Type t)
        {
            try
            {
                return Convert.ChangeType(propVal, t);
            }
            catch (Exception)
            {
                if (t == typeof(bool))
                {
                    int i;
                    // Integer text maps to a bool by a nonzero test: "1" gives true and "0" gives
                    // false. Text that is not an integer also gives false instead of throwing.
                    if (int.TryParse(propVal.ToString(), out i))
                    {
                        return i != 0;
                    }

                    return false;
                }

                if (t == typeof(DateTime))
                {
                    double d;
                    // The number is read as an OLE Automation date. Text that fails here falls
                    // through to the rethrow.
                    if (double.TryParse(propVal.ToString(), out d))
                    {
                        return DateTime.FromOADate(d);
                    }
                }
                else if (t == typeof(Guid))
                {
                    Guid d;
                    if (Guid.TryParse(propVal.ToString(), out d))
                    {
                        return d;
                    }
                }
                else if (t.IsEnum)
                {
                    // Enum names match regardless of case.
                    return Enum.Parse(t, propVal.ToString(), true);
                }

                throw;
            }
        }

        private void SetStrings(IList<string> list)
        {
            _sectName2SecValues.Clear();

            Dictionary<string, string> curSec = null;
            foreach (var item in list)
            {
                var s = item.Trim();
                if (string.IsNullOrEmpty(s)) continue;
                if (s[0] == ';') continue;
                if (s[0] == '[' && s[s.Length - 1] == ']')
                {
                    // Brackets and inner spaces are stripped, so "[ Sap ]" opens section "Sap".
                    s = s.Substring(1, s.Length - 2).Trim();
                    curSec = AddSection(s);
                }
                else if (curSec != null)
                {
                    // Lines before the first header are ignored. Only the first '=' splits, so "a
                    // = b=c" gives key "a" and value "b=c".
                    var k = s.IndexOf('=');
                    if (k >= 0)
                    {
                        var keyName = s.Substring(0, k).Trim();
                        // The first occurrence of a key wins, and later duplicates in the same
                        // section are skipped.
                        if (!curSec.ContainsKey(keyName))
                        {
                            var keyValue = s.Substring(k + 1).Trim();
                            curSec.Add(keyName, keyValue);
                        }
                    }
                    else if (!curSec.ContainsKey(s))
                    {
                        // A line without '=' becomes a key with an empty value.
                        curSec.Add(s, string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Название месторождения SAP в Velnenix по секции [Sap] (без сопоставления — как есть)
        /// </summary>
        public string CorrectLocation(string location)
        {
            // Falls back to the input when [Sap] has no entry or an empty one, then trims the
            // result.
            return location == null ? null : ReadString("Sap", location, location).Trim();
        }

        public Dictionary<string, Dictionary<string, string>> ReadSections()
        {
            // Returns the live map, so changes made through it affect later reads and UpdateFile.
            return _sectName2SecValues;
        }

        public void UpdateFile()
        {
            var builder = new StringBuilder();
            // Rebuilds the whole text from memory in the map's enumeration order, with a blank
            // line after each section. Comment lines dropped during parsing are not written.
            foreach (var sec in _sectName2SecValues)
            {
                builder.Append("[").Append(sec.Key).AppendLine("]");
                foreach (var value in sec.Value)
                {
                    builder.Append(value.Key).Append("=").Append(value.Value).AppendLine();
                }

                builder.AppendLine();
            }

            File.WriteAllText(FileName, builder.ToString(), Encoding.Default);
        }
    }
}
