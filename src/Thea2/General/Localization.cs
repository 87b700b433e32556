using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using PrinoVio;
using Thea2.Common;
using UnityEngine;

namespace Thea2.General
{
    /// <summary>
    /// The game's texts, read from the LOC_LIBRARY tables of the database (DBDef.LocalizationLibrary
    /// instances such as LOC_LIBRARY-EN_UI, EN_DES and EN_QUEST, plus any library a mod adds; each
    /// holds Entry records of key and value). All libraries form one table; for a key given twice
    /// the library read last wins, so a mod's text overrides the base one.
    /// A string that is no key (a name the player typed, a key with details appended, an
    /// exception text) comes back as it is. The table is read on first use once the database is
    /// loaded and again whenever the database's library table changes.
    ///
    /// Symbols: Get and ProcessSymbols replace each {NAME} in the text; anything NAME does not
    /// resolve to stays as written. NAME is, in this order:
    /// - a number N: the N-th value of the argument: field tN of a Multitype (e.g. the count, min
    ///   and max of UI_SELECT_TARGETS, "{0} of {1}-{2}"), element N of an array or list, or, for {0},
    ///   a single argument itself;
    /// - an attribute of the skill the argument carries, by identifier or by the tag name of its main
    ///   or secondary attribute: a NetSkill (Multitype of NetCard, NetSkill, NetBattlefield) or a
    ///   SkillInstance with its DBDef.Subskill (Multitype of SkillInstance, Subskill, character);
    /// - another localization key, whose text is inserted (with its own symbols filled);
    /// - a string the game stored with Globals.SetDynamicData, such as "LocalizedTransferredItemName"
    ///   or the "ModuleSaveID"/"ErrorAtModule" values set before a popup opens.
    /// </summary>
    public static class Localization
    {
        /// <summary>Nested keys are followed this deep, so a key naming itself cannot loop.</summary>
        private const int MAX_NESTING = 4;
        /// <summary>Multitype holds at most five values, t0 to t4.</summary>
        private const int MAX_MULTITYPE_FIELDS = 5;

        private static readonly object sync = new object();
        /// <summary>The live DB table the texts were read from, and its size at that time.</summary>
        private static Dictionary<string, object> sourceTable;
        private static int sourceCount;
        private static Dictionary<string, string> texts;
        /// <summary>Keys already reported missing, so each is warned about once.</summary>
        private static HashSet<string> reportedMissing = new HashSet<string>();

        /// <summary>
        /// The text of key with its symbols filled from args (see the class summary). A missing key
        /// gives the key itself and a warning, unless silent (used where the string may well be a
        /// name rather than a key). Null gives an empty string.
        /// </summary>
        public static string Get(string key, bool silent = false, object args = null)
        {
            if (key == null)
            {
                return string.Empty;
            }
            return Fill(Lookup(key, silent), args, 0);
        }

        /// <summary>
        /// The text of key as stored, with no symbol processing; a missing key gives the key itself.
        /// </summary>
        public static string SimpleGet(string key, bool silent = false)
        {
            if (key == null)
            {
                return string.Empty;
            }
            return Lookup(key, silent);
        }

        /// <summary>
        /// Fills the symbols of text from args. text may be a key, which is translated first, or a
        /// text as it is.
        /// </summary>
        public static string ProcessSymbols(string text, object args)
        {
            if (text == null)
            {
                return string.Empty;
            }
            return Fill(Lookup(text, true), args, 0);
        }

        #region Table

        private static Dictionary<string, string> GetTexts()
        {
            Dictionary<string, object> table = Globals.GetTypeInstancesDictionaryFromDB_ByType(typeof(DBDef.LocalizationLibrary));
            lock (sync)
            {
                if (table == null)
                {
                    // Database not loaded (or no library in it): nothing to translate with yet.
                    sourceTable = null;
                    texts = null;
                    return null;
                }
                if (texts == null || table != sourceTable || table.Count != sourceCount)
                {
                    Dictionary<string, string> read = new Dictionary<string, string>();
                    foreach (object o in table.Values)
                    {
                        DBDef.LocalizationLibrary library = o as DBDef.LocalizationLibrary;
                        if (library == null || library.entries == null)
                        {
                            continue;
                        }
                        foreach (DBDef.Entry e in library.entries)
                        {
                            if (e != null && !string.IsNullOrEmpty(e.key) && e.value != null)
                            {
                                read[e.key] = e.value;
                            }
                        }
                    }
                    sourceTable = table;
                    sourceCount = table.Count;
                    texts = read;
                    reportedMissing.Clear();
                }
                return texts;
            }
        }

        private static bool TryGetText(string key, out string text)
        {
            Dictionary<string, string> t = GetTexts();
            if (t != null && t.TryGetValue(key, out text))
            {
                return true;
            }
            text = null;
            return false;
        }

        private static string Lookup(string key, bool silent)
        {
            string text;
            if (TryGetText(key, out text))
            {
                return text;
            }
            // Only strings shaped like keys (one word) are reported; names and sentences are not.
            if (!silent && texts != null && key.Length > 0 && key.IndexOfAny(new char[] { ' ', '\n', '\r', '\t' }) < 0)
            {
                bool first;
                lock (sync)
                {
                    first = reportedMissing.Add(key);
                }
                if (first)
                {
                    Debug.LogWarning("Localization: missing key " + key);
                }
            }
            return key;
        }

        #endregion

        #region Symbols

        private static string Fill(string text, object args, int depth)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0)
            {
                return text;
            }
            StringBuilder sb = new StringBuilder(text.Length + 16);
            int pos = 0;
            while (pos < text.Length)
            {
                int open = text.IndexOf('{', pos);
                if (open < 0)
                {
                    break;
                }
                int close = text.IndexOf('}', open + 1);
                if (close < 0)
                {
                    break;
                }
                int nested = text.IndexOf('{', open + 1);
                if (nested >= 0 && nested < close)
                {
                    // "{ {NAME}": the first brace is plain text.
                    sb.Append(text, pos, nested - pos);
                    pos = nested;
                    continue;
                }
                sb.Append(text, pos, open - pos);
                string name = text.Substring(open + 1, close - open - 1).Trim();
                string value;
                if (name.Length > 0 && Resolve(name, args, depth, out value))
                {
                    sb.Append(value);
                }
                else
                {
                    sb.Append(text, open, close - open + 1);
                }
                pos = close + 1;
            }
            if (pos < text.Length)
            {
                sb.Append(text, pos, text.Length - pos);
            }
            return sb.ToString();
        }

        private static bool Resolve(string name, object args, int depth, out string value)
        {
            int index;
            if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                object v;
                if (TryGetArgument(args, index, out v))
                {
                    value = Format(v);
                    return true;
                }
                value = null;
                return false;
            }

            if (TryGetSkillAttribute(name, args, out value))
            {
                return true;
            }

            string text;
            if (depth < MAX_NESTING && TryGetText(name, out text))
            {
                value = Fill(text, args, depth + 1);
                return true;
            }

            value = Globals.GetDynamicData<string>(name);
            return value != null;
        }

        /// <summary>The index-th value carried by args (see the class summary).</summary>
        private static bool TryGetArgument(object args, int index, out object value)
        {
            value = null;
            if (args == null)
            {
                return false;
            }
            IList list = args as IList;
            if (list != null)
            {
                if (index < list.Count)
                {
                    value = list[index];
                    return true;
                }
                return false;
            }
            FieldInfo f = args.GetType().GetField("t" + index, BindingFlags.Public | BindingFlags.Instance);
            if (f != null)
            {
                value = f.GetValue(args);
                return true;
            }
            if (index == 0 && !IsMultitype(args))
            {
                value = args;
                return true;
            }
            return false;
        }

        private static bool IsMultitype(object o)
        {
            return o.GetType().GetField("t0", BindingFlags.Public | BindingFlags.Instance) != null;
        }

        /// <summary>args itself and, for a Multitype, each of its values.</summary>
        private static IEnumerable<object> ArgumentValues(object args)
        {
            if (args == null)
            {
                yield break;
            }
            yield return args;
            if (!IsMultitype(args))
            {
                yield break;
            }
            for (int i = 0; i < MAX_MULTITYPE_FIELDS; i++)
            {
                FieldInfo f = args.GetType().GetField("t" + i, BindingFlags.Public | BindingFlags.Instance);
                if (f == null)
                {
                    yield break;
                }
                yield return f.GetValue(args);
            }
        }

        private static bool TryGetSkillAttribute(string name, object args, out string value)
        {
            value = null;
            NetSkill netSkill = null;
            SkillInstance instance = null;
            DBDef.Subskill subskill = null;
            foreach (object o in ArgumentValues(args))
            {
                if (netSkill == null) netSkill = o as NetSkill;
                if (instance == null) instance = o as SkillInstance;
                if (subskill == null) subskill = o as DBDef.Subskill;
            }

            if (netSkill != null)
            {
                for (int i = 0; i < netSkill.GetAttributeCount(); i++)
                {
                    NetDoubleStringFloat a = netSkill.GetAttributeAt(i);
                    if (a != null && a.key == name)
                    {
                        value = FormatAttribute(a.sValue, a.fValue);
                        return true;
                    }
                }
                if (netSkill.MainAtt != null && netSkill.MainAtt.name == name)
                {
                    value = Format(netSkill.MainAtt.value);
                    return true;
                }
                if (netSkill.SecondaryAtt != null && netSkill.SecondaryAtt.name == name)
                {
                    value = Format(netSkill.SecondaryAtt.value);
                    return true;
                }
            }

            if (instance != null && subskill != null)
            {
                NetDictionary<DBDef.Subskill, InterpolatedSkillAttributes> all = instance.GetCurrentSkillAttributes();
                if (all == null || !all.ContainsKey(subskill))
                {
                    return false;
                }
                InterpolatedSkillAttributes isa = all[subskill];
                if (isa.attributes != null && isa.attributes.ContainsKey(name))
                {
                    Multitype<string, FInt> a = isa.attributes[name];
                    value = FormatAttribute(a.t0, a.t1);
                    return true;
                }
                if (isa.mainAtt != null && isa.mainAtt.t0 == name)
                {
                    value = Format(isa.mainAtt.t1);
                    return true;
                }
                if (isa.secondaryAtt != null && isa.secondaryAtt.t0 == name)
                {
                    value = Format(isa.secondaryAtt.t1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>An attribute shows its number, or its text when it has a text and no number.</summary>
        private static string FormatAttribute(string text, FInt number)
        {
            if (!string.IsNullOrEmpty(text) && number == 0)
            {
                return text;
            }
            return number.ToString();
        }

        private static string Format(object v)
        {
            if (v == null)
            {
                return string.Empty;
            }
            if (v is string)
            {
                return (string)v;
            }
            if (v is FInt)
            {
                return ((FInt)v).ToString();
            }
            if (v is float)
            {
                return ((float)v).ToString("0.##", CultureInfo.InvariantCulture);
            }
            if (v is double)
            {
                return ((double)v).ToString("0.##", CultureInfo.InvariantCulture);
            }
            IFormattable f = v as IFormattable;
            if (f != null)
            {
                return f.ToString(null, CultureInfo.InvariantCulture);
            }
            return v.ToString();
        }

        #endregion
    }
}
