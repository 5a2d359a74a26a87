/*
 * Rewrites log entries whose Content or Username begins with "::" into readable text for a chosen
 * language. Content has the form "::key@arg1@arg2...": the key picks a Translation template in
 * DetailLookup, and each argument replaces the matching $1, $2 placeholder. An argument first goes
 * through a conversion delegate when the template lists one for its position. Usernames of the
 * form "::key" are looked up in UsernameLookup. The language comes from LocaleToLanguage, which
 * maps a locale identifier (LCID) to a Language and falls back to a default code.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#endregion

namespace Seldelio.ZENDAVIK.Logging
{
    public static class TranslationUnit
    {
        #region Enums

        public enum Language
        {
            English
        }

        #endregion
        #region "000023" Code Behind

        #region Constants

        /// <summary>
        /// Marks a value to translate; the key is formed by removing it with Replace, so every "::"
        /// in the first piece is stripped, not just the leading one.
        /// </summary>
        private const string TRANS_PREFIX_STRING = "::";
        /// <summary>
        /// Separates the key from its arguments; an argument that itself contains '@' is split into
        /// two arguments.
        /// </summary>
        private const char KEY_SEPARATOR = '@';
        /// <summary>
        /// Placeholders in templates are this prefix followed by the 1-based argument position,
        /// e.g. $1.
        /// </summary>
        private const string VARIABLE_PREFIX = "$";
        private const string CONVERSION_OPERATOR_STRING = "%%";
        /// <summary>
        /// Must be a key of LocaleCodeMap, because unknown locales are looked up through it without
        /// a check.
        /// </summary>
        private const uint DEFAULT_LOCALE_CODE = 0x0809;

        #endregion

        #region Private Methods

        /// <summary>
        /// Turns a numeric timestamp string into local time text: the string is parsed as UInt64,
        /// passed to Support.Utils.ConvertFromUnixTimestamp, moved to local time and formatted with
        /// the current culture's default format.
        /// </summary>
        private static string ConvertTimestamp(string input)
        {
            try
            {
                var utcDT = Support.Utils.ConvertFromUnixTimestamp(Convert.ToUInt64(input));
                var localDT = utcDT.ToLocalTime();
                return localDT.ToString();
            }
            catch
            {
                // do nothing - will fallthru to default return below
            }

            // Reached when any step throws, such as for non-digit text or a negative number that
            // Convert.ToUInt64 rejects.
            return "Unknown time";
        }

        #endregion

        #endregion
        #region Private Classes

        /// <summary>
        /// A template string plus optional converters tied to placeholder positions; an empty
        /// Conversions list means every argument is substituted as given.
        /// </summary>
        private class Translation
        {
            #region ConversionUnit Class

            /// <summary>
            /// Ties a converter to the 1-based argument position it applies to.
            /// </summary>
            internal class ConversionUnit
            {
                internal delegate string ConversionDelegate(string input);

                internal int VariableIndex;
                internal ConversionDelegate Convert;
            }

            #endregion

            #region Private Fields

            internal readonly string Value;
            /// <summary>
            /// Left writable; the object initializers in DetailLookup replace the empty list the
            /// constructor makes.
            /// </summary>
            internal List<ConversionUnit> Conversions;

            #endregion

            #region Constructors

            internal Translation(string value)
            {
                Value = value;
                Conversions = new List<ConversionUnit>();
            }

            #endregion

            #region Internal Methods

            internal bool RequiresConversion(int index)
            {
                // True only when exactly one unit for this index has a converter; with none, or
                // with two, the argument is substituted unconverted.
                return Conversions.Count(x => x.VariableIndex == index && x.Convert != null) == 1;
            }

            /// <summary>
            /// Takes the first unit for the index and throws if there is none, so TranslateLog
            /// calls it only after RequiresConversion returns true.
            /// </summary>
            internal string DoConvert(int index, string input)
            {
                return Conversions.First(x => x.VariableIndex == index).Convert(input);
            }

            #endregion
        }

        #endregion
        #region Languages

        #region Private Fields

        /// <summary>
        /// Only these three codes match directly; LocaleToLanguage sends any other code to the
        /// entry for DEFAULT_LOCALE_CODE.
        /// </summary>
        private static Dictionary<uint, Language> LocaleCodeMap = new Dictionary<uint, Language>
        {
            // this is the list of corresponding PVSG languages to supported host device locales

            {0x0409, Language.English}, // United States
            {0x0809, Language.English}, // United Kingdom
            {0x1009, Language.English} // Canada (English)
        };

        // add new languages to the lookup dictionaries below

        private static Dictionary<Language, Dictionary<string, Translation>> DetailLookup = new Dictionary
            <Language, Dictionary<string, Translation>>
        {
            {
                Language.English, new Dictionary<string, Translation>
                {
                    {"000001", new Translation("The internal storage failed to mount. Services will be severely affected.")},
                    {"000002", new Translation("The configuration failed to load.")},
                    {"000003", new Translation("The system has been successfully upgraded to $1, version $2.")},
                    {"000004", new Translation("Shutdown was requested, but the shutdown provider is not available.")},
                    {"000005", new Translation("The M0 has gone missing. The XMC is still online.")},
                    {"000006", new Translation("The M0 has gone missing. The system will be reset.")},
                    {"000007", new Translation("The M0 has gone missing but system reset was inhibited by the user.")},
                    {"000008", new Translation("The M0 has gone missing but the recovery mode is set to warn.")},
                    {
                        "000009",
                        new Translation("One or more local services have failed to check in. The XMC is still online.")
                    },
                    {"000010", new Translation("One or more local services have failed. The system will be reset.")},
                    {
                        "000011",
                        new Translation(
                            "One or more local services have failed but system reset was inhibited by the user.")
                    },
                    {
                        "000012",
                        new Translation("One or more local services have failed but the recovery mode is set to warn.")
                    },
                    {"000013", new Translation("The XMC has gone missing and will be reset to attempt recovery.")},
                    {"000014", new Translation("The XMC has gone missing but reset was inhibited by the user.")},
                    {"000015", new Translation("The XMC has gone missing but the recovery mode is set to warn.")},
                    {"000016", new Translation("USB services have stopped responding.")},
                    {"000017", new Translation("XMC reset was detected.")},
                    {"000018", new Translation("Configuration was updated.")},
                    {"000019", new Translation("An unauthorised request to set the RTC was made from IPC $1.")},
                    {
                        "000020",
                        new Translation("Total elapsed operating time could not be read and was reset to 0.")
                    },
                    {"000021", new Translation("System module $1 on $2 was updated successfully.")},
                    {"000022", new Translation("Software update operation for system module $1 on $2 failed with code $3.")},
                    {
                        "000023",
                        new Translation("Login for PVSG user \"$1\" was successful via $2 at $3.")
                        {
                            Conversions =
                                new List<Translation.ConversionUnit> {new Translation.ConversionUnit
                            {
                                    // Argument 3 of this entry goes through ConvertTimestamp, so a
                                    // numeric timestamp is shown as local time text.
                                    VariableIndex = 3,
                                    Convert = ConvertTimestamp
                                }}
                        }
                    },
                    {
                        "000024",
                        new Translation("Login for PVSG user \"$1\" failed due to bad credentials via $2 at $3.")
                        {
                            Conversions =
                                new List<Translation.ConversionUnit> {new Translation.ConversionUnit
                            {
                                    // As in the login entry above, argument 3 is a timestamp
                                    // converted to local time.
                                    VariableIndex = 3,
                                    Convert = ConvertTimestamp
                                }}
                        }
                    },
                    {"000025", new Translation("User \"$1\" has been logged out.")},
                    {"000026", new Translation("Custom logic component \"$1\" has crashed.")},
                    {"000027", new Translation("Custom logic component \"$1\" failed to load.")},
                    {
                        "000028",
                        new Translation("Custom logic component \"$1\" was built with an incompatible SDK and cannot be loaded.")
                    },
                    {
                        "000029",
                        new Translation(
                            "Custom logic component \"$1\" exceeded resource utilisation limits and had to be stopped.")
                    },
                    {
                        "000030",
                        new Translation(
                            "Custom logic component \"$1\" failed to check in and had to be terminated.")
                    }
                }
            }
        };

        /// <summary>
        /// Keys are stored without the "::" prefix; only "1" is known, and TranslateLog leaves any
        /// other prefixed username unchanged.
        /// </summary>
        private static Dictionary<Language, Dictionary<string, string>> UsernameLookup = new Dictionary
           <Language, Dictionary<string, string>>
        {
            {
                Language.English, new Dictionary<string, string>
                {
                    {"1", "system"}
                }
            }
        };

        #endregion

        #region Public Methods

        /// <summary>
        /// Uses the LCID of the current thread's culture.
        /// </summary>
        public static Language LocaleToLanguage()
        {
            return LocaleToLanguage((uint)CultureInfo.CurrentCulture.LCID);
        }

        /// <summary>
        /// For example, 0x1009 returns English straight from the map, and any code missing from the
        /// map returns the language of the default code.
        /// </summary>
        public static Language LocaleToLanguage(uint locale)
        {
            if (LocaleCodeMap.ContainsKey(locale))
                return LocaleCodeMap[locale];

            return LocaleCodeMap[DEFAULT_LOCALE_CODE];
        }

        #endregion

        #endregion

        /// <summary>
        /// Changes each event in place and returns nothing, so callers see the result through the
        /// same EventLog and any copy sharing its Event objects. lang must be a key of both
        /// DetailLookup and UsernameLookup, and every Content and Username must be non-null.
        /// </summary>
        public static void TranslateLog(LogTypes.EventLog log, Language lang)
        {
            foreach (var e in log.Log)
            {
                if (e.Content.StartsWith(TRANS_PREFIX_STRING))
                {
                    var d = e.Content.Split(KEY_SEPARATOR);
                    if (d.Length >= 1)
                    {
                        // A key missing from DetailLookup replaces Content with a notice; {0,6}
                        // right-aligns the key in six characters, so "42" shows as four spaces
                        // followed by 42.
                        var key = d[0].Replace(TRANS_PREFIX_STRING, string.Empty);

                        // is there a translation for this key?
                        if (DetailLookup[lang].ContainsKey(key))
                        {
                            // fetch the translation
                            var t = DetailLookup[lang][key];

                            // Placeholders with no matching argument stay in the text as written,
                            // such as $3 when only two arguments came.
                            var translated = t.Value;

                            // are there variables in the value?
                            if (d.Length > 1)
                            {
                                // do the variables
                                for (int i = d.Length - 1, n = 0; n < i; ++n)
                                {
                                    // n runs from 0 to d.Length - 2, so index goes 1, 2, and so
                                    // on, and d[index] is the argument for $index; in the example
                                    // above, $1 becomes Foo and $2 becomes 1.2.
                                    var index = n + 1;
                                    var variable = VARIABLE_PREFIX + index.ToString();

                                    // is this variable flagged for conversion?
                                    if (t.RequiresConversion(index))
                                    {
                                        // apply conversion and substitute
                                        translated = translated.Replace(variable, t.DoConvert(index, d[index]));
                                    }
                                    else
                                    {
                                        // just substitute
                                        translated = translated.Replace(variable, d[index]);
                                    }
                                }
                            }

                            // No template begins with "::", so a later call leaves an already
                            // translated entry alone.
                            e.Content = translated;
                        }
                        else
                        {
                            // no translations in the locale language for this log entry
                            e.Content = "There is no " + lang.ToString() + " translation for this log entry " +
                                        String.Format("{0,6}", key) + ".";
                        }
                    }
                }

                // Unlike Content, a username with an unknown key keeps its original text, prefix
                // included.
                if (e.Username.StartsWith(TRANS_PREFIX_STRING))
                {
                    // For example, "::1" gives key "1", which maps to "system".
                    var key = e.Username.Replace(TRANS_PREFIX_STRING, string.Empty);
                    if (UsernameLookup[lang].ContainsKey(key))
                    {
                        e.Username = UsernameLookup[lang][key];
                    }
                }
            }
        }
    }
}
