/*
 * Holds what is known about one module on a J1939 bus and turns its raw software and component
 * identification strings into display dictionaries and quick-match lists. ModuleIdentificationData
 * carries module-level state (two tri-state answers, a match index, a title and flag bits) around
 * a nested J1939Data. J1939Data holds the bus, address, name and raw strings. The raw strings, and
 * for software the expected field count, must be set before ProcessSoftwareIdentification or
 * ProcessComponentIdentification runs. Each of these clears and rebuilds only its own dictionary
 * and list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.J1939.Types;

namespace Seldelio.ZENDAVIK.ModuleIdentification
{
	public class ModuleIdentificationData
	{
		/// <summary>
		/// J1939Fields must be non-null before any copy or parse, because UpdateFrom and the
		/// process methods dereference it.
		/// </summary>
		public ModuleIdentificationData()
		{
			J1939Fields = new J1939Data();
		}

		/// <summary>
		/// J1939Fields is left unset here because UpdateFrom allocates a fresh one.
		/// </summary>
		public ModuleIdentificationData(ModuleIdentificationData m)
		{
			UpdateFrom(m);
		}

		/// <summary>
		/// Copies into a newly built J1939Data, so this instance never shares J1939Fields with m.
		/// The parsed dictionaries and quick-match lists are not copied: they start empty and need
		/// the process methods run again. Name is filled through its own UpdateFrom rather than by
		/// assigning the reference.
		/// </summary>
		public void UpdateFrom(ModuleIdentificationData m)
		{
			J1939Fields = new J1939Data();
			J1939Fields.Address = m.J1939Fields.Address;
			J1939Fields.BusId = m.J1939Fields.BusId;
			J1939Fields.SoftwareIdentificationNumRawFields = m.J1939Fields.SoftwareIdentificationNumRawFields;
			J1939Fields.SoftwareIdentificationRaw = m.J1939Fields.SoftwareIdentificationRaw;
			J1939Fields.ComponentIdentificationRaw = m.J1939Fields.ComponentIdentificationRaw;
			J1939Fields.Name.UpdateFrom(m.J1939Fields.Name);
			IsModuleKnown = m.IsModuleKnown;
			CanReprogram = m.CanReprogram;
			MatchIndex = m.MatchIndex;
			Title = m.Title;
			Flags = m.Flags;
		}

		public J1939Data J1939Fields;
		public ModuleIdBoolType IsModuleKnown;
		public ModuleIdBoolType CanReprogram;
		public int MatchIndex;
		public string Title;
		public byte Flags;

		/// <summary>
		/// Reads the bit whose position is the enum value. Example: IsPVSG is 0, so Flags = 0x05
		/// has bit 0 set and the result is true.
		/// </summary>
		public bool TestFlag(ModuleFlags flag)
		{
			return ((Flags >> (int)flag) & 0x01) == 0x01;
		}


		public bool IsPVSG
		{
			get { return TestFlag(ModuleFlags.IsPVSG); }
		}




		public class J1939Data
		{
			/// <summary>
			/// Creates Name and all four collections up front, so UpdateFrom and the process
			/// methods can call Clear, Add and UpdateFrom on them without null checks.
			/// </summary>
			public J1939Data()
			{
				Name = new J1939Name();

				SoftwareIdentification = new Dictionary<string, string>();
				ComponentIdentification = new Dictionary<string, string>();
				SoftwareIdentificationQuickMatch = new List<J1939Data.QuickMatch>();
				ComponentIdentificationQuickMatch = new List<J1939Data.QuickMatch>();
			}

			/// <summary>
			/// Maps the abbreviation at the start of a software component to its enum field,
			/// display name and field layout. Each of the 14 SoftwareIdFields values appears
			/// exactly once.
			/// </summary>
			public static readonly Dictionary<string, Element> SoftAbbreviationLookup = new Dictionary<string, Element>()
			{
				{ "APP", new Element() { Field = SoftwareIdFields.Application, DisplayName = "Application", Format = Element.FormatTypes.F1 } },
				{ "BTBL", new Element() { Field = SoftwareIdFields.BootBlock, DisplayName = "Boot Block", Format = Element.FormatTypes.F1 } },
				{ "COP", new Element() { Field = SoftwareIdFields.Coprocessor, DisplayName = "Coprocessor", Format = Element.FormatTypes.F1 } },
				{ "DATA", new Element() { Field = SoftwareIdFields.Data, DisplayName = "Data", Format = Element.FormatTypes.F1 } },
				{ "FLT", new Element() { Field = SoftwareIdFields.FaultTable, DisplayName = "Fault Table", Format = Element.FormatTypes.F1 } },
				{ "FMT", new Element() { Field = SoftwareIdFields.Format, DisplayName = "Format", Format = Element.FormatTypes.F0 } },
				{ "IMG", new Element() { Field = SoftwareIdFields.Images, DisplayName = "Images", Format = Element.FormatTypes.F1 } },
				{ "KRN", new Element() { Field = SoftwareIdFields.Kernel, DisplayName = "Kernel", Format = Element.FormatTypes.F1 } },
				{ "LNG", new Element() { Field = SoftwareIdFields.Languages, DisplayName = "Languages", Format = Element.FormatTypes.F1 } },
				{ "MODE", new Element() { Field = SoftwareIdFields.Mode, DisplayName = "Mode", Format = Element.FormatTypes.F3 } },
				{ "OS", new Element() { Field = SoftwareIdFields.OperatingSystem, DisplayName = "Operating System", Format = Element.FormatTypes.F1 } },
				{ "PAR", new Element() { Field = SoftwareIdFields.Parameters, DisplayName = "Parameters", Format = Element.FormatTypes.F1 } },
				{ "PFW", new Element() { Field = SoftwareIdFields.PlatformFramework, DisplayName = "Platform Framework", Format = Element.FormatTypes.F1 } },
				{ "PS", new Element() { Field = SoftwareIdFields.PlatformSoftware, DisplayName = "Platform Services", Format = Element.FormatTypes.F1 } }
			};

			public enum SoftwareIdFields
			{
				Application,
				BootBlock,
				Coprocessor,
				Data,
				FaultTable,
				Format,
				Images,
				Kernel,
				Languages,
				Mode,
				OperatingSystem,
				Parameters,
				PlatformFramework,
				PlatformSoftware
			};

			

		    /// <summary>
		    /// Display keys used for the two entries that ProcessComponentIdentification writes.
		    /// </summary>
		    public static readonly Dictionary<ComponentIdFields, string>  ComponentIdFieldLookup = new Dictionary<ComponentIdFields, string>() 
	        { 
		        { ComponentIdFields.Model, "Model"}, 
		        { ComponentIdFields.SerialNumber, "Serial Number"}
	        };

			/// <summary>
			/// Reverse lookup by linear scan of SoftAbbreviationLookup. Every defined
			/// SoftwareIdFields value is in the table, so false with an empty abbr comes only from
			/// an undefined value.
			/// </summary>
			public static bool SoftwareIdFieldToAbbr(SoftwareIdFields s, out string abbr)
			{
				foreach (var pair in SoftAbbreviationLookup)
					if (pair.Value.Field == s)
					{
						abbr = pair.Key;
						return true;
					}

				abbr = string.Empty;
				return false;
			}

			public class Element
			{
				public enum FormatTypes
				{
					F0,
					F1,
					F2,
					F3
				};

				/// <summary>
				/// Positional labels for a component's comma fields. Index 0 is the abbreviation
				/// field, and FormatIndexLookup asks for indexes 1 to 3 to build dictionary keys.
				/// F3 has only three labels, so its index 2 is already "Extra".
				/// </summary>
				public static readonly Dictionary<FormatTypes, string[]> FormatTypeLookup = new Dictionary<FormatTypes, string[]>()
				{
					{ FormatTypes.F0, new string[] { "Root", "Document", "Version", "Extra" } },
					{ FormatTypes.F1, new string[] { "Root", "Software", "Version", "Extra" } },						// yyyy
					{ FormatTypes.F2, new string[] { "Root", "Document", "Version", "Extra" } },						// xxxx-nnn
					{ FormatTypes.F3, new string[] { "Root", "Mode", "Extra" } }
				};

				public SoftwareIdFields Field;
				public string DisplayName;
				public FormatTypes Format;
			};

			public enum ComponentIdFields
			{
				Model,
				SerialNumber
			}

			/// <summary>
			/// One parsed value tagged by position. Each constructor sets only one of the two enum
			/// fields, and the other keeps its default, the first member. Which list holds the
			/// entry therefore tells which field is meaningful.
			/// </summary>
			public class QuickMatch
			{
				
				public SoftwareIdFields SoftwareIdField;
				public ComponentIdFields ComponentIdField;
				/// <summary>
				/// 0 holds extra tokens after the abbreviation. 1 and up are comma positions, or
				/// for component ids always 0.
				/// </summary>
				public int ParameterIndex;
				public int Instance;
				public string Value;

				public QuickMatch(SoftwareIdFields f, int index, int instance, string val)
				{
					SoftwareIdField = f;
					ParameterIndex = index;
					Instance = instance;
					Value = val;
				}

				public QuickMatch(ComponentIdFields f, int index, int instance, string val)
				{
					ComponentIdField = f;
					ParameterIndex = index;
					Instance = instance;
					Value = val;
				}
			};

			public TargetCANBus BusId;
			public byte Address;

			public J1939Name Name;
			public int SoftwareIdentificationNumRawFields;
			public string SoftwareIdentificationRaw;
			public string ComponentIdentificationRaw;

			public Dictionary<string, string> SoftwareIdentification;
			public List<QuickMatch> SoftwareIdentificationQuickMatch;
			public Dictionary<string, string> ComponentIdentification;
			public List<QuickMatch> ComponentIdentificationQuickMatch;

			// this is a barely-hack-it-in-place that shoudn't stay forever, so don't worry about reliability that much
			private string ParseVersion(string s)
			{
				// Every 'V' is removed, not only a leading one. Then the text around the first 'B'
				// is joined. Example: "V2B7" becomes "2B7", splits to ["2","7"] and returns "2
				// Build 7". Input without 'B' comes back unchanged, and any exception returns the
				// input as is.
				try
				{
					// if there is a V prefix, remove it
					if (s.Contains('V') && s.Contains('B'))
					{
						var split = s.Replace("V", String.Empty).Split('B');
						return split[0] + " Build " + split[1];
					}
					else if (s.Contains('B'))
					{
						var split = s.Split('B');
						return split[0] + " Build " + split[1];
					}
					else
						return s;
				}
				catch { return s; }
			}

			/// <summary>
			/// Separates components in both raw strings. EscapeChar before a comma keeps that comma
			/// inside a field.
			/// </summary>
			private const char BasicDelim = '*';
			private const char EscapeChar = '\\';
			private const char ElementDelim = ',';

			/// <summary>
			/// Removes only space characters at both ends, so tabs and other whitespace survive.
			/// </summary>
			private string BasicValueTrim(string s)
			{
				return s.TrimStart(' ').TrimEnd(' ');
			}

			/// <summary>
			/// Returns "?" for an unknown format or an index past that format's label list.
			/// Example: F3 with index 3 gives "?".
			/// </summary>
			public string FormatIndexLookup(Element.FormatTypes format, int index)
			{
				if (Element.FormatTypeLookup.ContainsKey(format) && Element.FormatTypeLookup[format].Length > index)
					return Element.FormatTypeLookup[format][index];
				else
					return "?";
			}

			/// <summary>
			/// Outcomes: a matching component count with a marker substring is parsed per
			/// component. A matching count without a marker becomes one entry per raw component
			/// under "Unknown Format". A count mismatch becomes a lone "Malformed" entry. An
			/// exception, such as a null raw string, marks it Malformed and tries the full dump,
			/// which fails again on null.
			/// </summary>
			public void ProcessSoftwareIdentification()
			{
				bool encodeEntire = false;
				SoftwareIdentification.Clear();
				SoftwareIdentificationQuickMatch.Clear();
				try
				{
					// Trailing '*' delimiters are trimmed first, so "A*B*" yields two components,
					// matching a count of 2.
					string[] componentArrays = SoftwareIdentificationRaw.TrimEnd(BasicDelim).Split(BasicDelim);
					if (componentArrays.Length == SoftwareIdentificationNumRawFields)
					{
						// Only strings containing one of these three substrings get per-field
						// parsing. Any other content takes the generic dump below.
						if (SoftwareIdentificationRaw.Contains("983F17,R00A") || SoftwareIdentificationRaw.Contains("983F17,R01A") || SoftwareIdentificationRaw.Contains("983F17,R02A")) // seldelio software
						{
							// The first component whose abbreviation is recognised becomes the
							// "Active" entry. Later components are not written there.
							bool setActive = false;
							foreach (var component in componentArrays)
							{
								try
								{
									// forward regex that splits 
									string[] fields = Regex.Split(component, @"(?<!\\),");
									
									// A component with fewer than two fields is skipped silently.
									if (fields.Length >= 2)
									{
										// replace escape characters
										for (int i = 0; i < fields.Length; i++)
											fields[i] = fields[i].Replace(EscapeChar.ToString(), String.Empty);

										// The first space-separated token holds the abbreviation
										// and an optional instance number. Any further tokens are
										// treated as extra text.
										var componentAbbrEnumIdx = fields[0].Split(' ');

										Element element = null;
										
										int instance = 0;
										// The first key contained anywhere in the token wins, and
										// digits after it become the instance. Example: "APP2"
										// gives Application with instance 2, named "Application
										// 2". "APP" leaves an empty substring whose conversion
										// throws, so instance stays 0.
										foreach (var e in SoftAbbreviationLookup)
										{
											if (componentAbbrEnumIdx[0].Contains(e.Key))
											{
												element = e.Value;

												try
												{
													instance = Convert.ToInt32(componentAbbrEnumIdx[0].Substring(componentAbbrEnumIdx[0].IndexOf(e.Key) + e.Key.Length));
												}
												catch { }
												break;
											}
										}
										if (element != null)
										{
											string name = element.DisplayName;

											if (instance > 0)
												name = name + " " + instance;
											
											// Adding to the dictionary throws on a duplicate key,
											// for example the same abbreviation and instance in
											// two components. The per-component catch then drops
											// the rest of that component but keeps earlier
											// entries.
											if (!setActive)
											{
												SoftwareIdentification.Add("Active", BasicValueTrim(name));
												setActive = true;
											}

											if (componentAbbrEnumIdx.Length > 1) // if more than one index, we can add as extra information, not one of the ones we know about.
											{
												string extra = string.Empty;
												for (int i = 1; i < componentAbbrEnumIdx.Length; i++)
													extra = extra + ' ' + componentAbbrEnumIdx[i];
												SoftwareIdentification.Add(name, BasicValueTrim(extra));

												SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 0, instance, extra));
											}

											switch (element.Format)
											{
												case (Element.FormatTypes.F0):	// root fields
													
													// Example: fields ["FMT","X1","R02","a","b"] store
													// "X1.02 a b" under "Format". A missing fields[2]
													// throws and the component is skipped.
													string document = fields[1] + "." + fields[2].Replace("R", String.Empty);
													string remainder = string.Empty;
													for (int i = 3; i < fields.Length; i++)
														remainder = remainder + ' ' + fields[i];
													
													SoftwareIdentification.Add(name, BasicValueTrim(document + remainder));

													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 1, instance, BasicValueTrim(fields[1])));
													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 2, instance, BasicValueTrim(fields[2])));
													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 3, instance, BasicValueTrim(remainder)));
													break;
												case(Element.FormatTypes.F1):	// yyyy
													// Keys combine the name with the format label, e.g.
													// "Application Software" and "Application Version".
													// The version text goes through ParseVersion.
													SoftwareIdentification.Add(name + ' ' + FormatIndexLookup(element.Format, 1), BasicValueTrim(fields[1]));
													SoftwareIdentification.Add(name + ' ' + FormatIndexLookup(element.Format, 2), ParseVersion(fields[2]));
													string extra1 = string.Empty;
													for (int i = 3; i < fields.Length; i++)
														extra1 = extra1 + ' ' + BasicValueTrim(fields[i]);
													extra1 = BasicValueTrim(extra1);
													// The Extra entry is written only when fields beyond
													// index 2 hold non-space text. The quick match at
													// index 3 is added either way, possibly empty.
													if (!String.IsNullOrEmpty(extra1))
														SoftwareIdentification.Add(name + ' ' + FormatIndexLookup(element.Format, 3), extra1);

													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 1, instance, BasicValueTrim(fields[1])));
													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 2, instance, BasicValueTrim(fields[2])));
													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 3, instance,extra1 ));
													break;
												case(Element.FormatTypes.F2):	// xxxx-nnn
													// Same layout as F1, but label 1 is "Document",
													// giving keys such as "Name Document".
													SoftwareIdentification.Add(name + ' ' + FormatIndexLookup(element.Format, 1), BasicValueTrim(fields[1]));
													SoftwareIdentification.Add(name + ' ' + FormatIndexLookup(element.Format, 2), ParseVersion(fields[2]));
													string extra2 = string.Empty;
													for (int i = 3; i < fields.Length; i++)
														extra2 = extra2 + ' ' + BasicValueTrim(fields[i]);
													extra2 = BasicValueTrim(extra2);
													if (!String.IsNullOrEmpty(extra2))
														SoftwareIdentification.Add(name + ' ' + FormatIndexLookup(element.Format, 3), extra2);

													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 1, instance, BasicValueTrim(fields[1])));
													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 2, instance, BasicValueTrim(fields[2])));
													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 3, instance, extra2));
													break;
												case(Element.FormatTypes.F3):
													// The mode value is stored under the bare name.
													// Everything from field 2 onward joins into one
													// "Extra" entry and quick match.
													SoftwareIdentification.Add(name, BasicValueTrim(fields[1]));
													string remainder1 = string.Empty;
													for (int i = 2; i < fields.Length; i++)
														remainder1 = remainder1 + ' ' + BasicValueTrim(fields[i]);
													remainder1 = BasicValueTrim(remainder1);
													if (!String.IsNullOrEmpty(remainder1))
														SoftwareIdentification.Add(name + ' ' + FormatIndexLookup(element.Format, 2), remainder1);

													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 1, instance, BasicValueTrim(fields[1])));
													SoftwareIdentificationQuickMatch.Add(new QuickMatch(element.Field, 2, instance, remainder1));
													break;
											}
										}
									}
								}
								catch { }
							}
						}
						else // another vendor, so full encode
						{
							SoftwareIdentification.Add("Software Identification Data", "Unknown Format");
							encodeEntire = true;
						}
					}
					else // malformed
					{
						SoftwareIdentification.Add("Software Identification Data", "Malformed");
						encodeEntire = false;
					}
				}
				catch
				{
					SoftwareIdentification.Add("Software Identification Data", "Malformed");
					encodeEntire = true;
				}

				if (encodeEntire)
				{
					// for all else, try to display it all the same
					try
					{
						int instance = 1;

						// Numbering starts at 1, and each '*' component after trimming becomes
						// "Software Identification n" with its spaces trimmed.
						foreach (var component in SoftwareIdentificationRaw.TrimEnd(BasicDelim).Split(BasicDelim))
						{
							SoftwareIdentification.Add("Software Identification " + instance, BasicValueTrim(component));
							instance++;
						}
					}
					catch { }
				}
			}

			// in practice these vary hugely maker by maker, don't trust them
			public void ProcessComponentIdentification()
			{
				// Outputs either two entries (model and serial) with matching quick matches, or
				// the whole raw string under one key. Any parse failure also falls back to the raw
				// string.
				ComponentIdentification.Clear();
				ComponentIdentificationQuickMatch.Clear();
				try
				{
					// No trailing trim happens here, so a trailing '*' counts as an empty fifth
					// piece. Example: "A*M100*0x1F*B*" splits into five pieces.
					var splits = ComponentIdentificationRaw.Split(BasicDelim);
					if (splits.Length == 5)
					{
						string model = splits[1];			// in the example case this appears to be in the correct position, but just as anti-pattern humor this could be anywhere in the string from the J1939 details
						string serial = splits[2];			// if it starts with 0x, the rest is a number that needs to be translated from HEX to DEC

						// A hex serial is rewritten in decimal, e.g. "0x1F" becomes "31". Text
						// that is not hex, or a value beyond Int64, throws and falls back to the
						// raw-string entry.
						if (serial.StartsWith("0x"))
							serial = Int64.Parse(serial.Replace("0x", String.Empty), System.Globalization.NumberStyles.HexNumber).ToString();

						// further it seems that the serial numbers could contain quotes, discard any of those
						if (serial.Contains('\"'))
							serial = serial.Replace("\"", String.Empty);




						ComponentIdentification.Add(ComponentIdFieldLookup[ComponentIdFields.Model], BasicValueTrim(model));
						ComponentIdentification.Add(ComponentIdFieldLookup[ComponentIdFields.SerialNumber], BasicValueTrim(serial));
						ComponentIdentificationQuickMatch.Add(new QuickMatch(ComponentIdFields.Model, 0, 0, BasicValueTrim(model)));
						ComponentIdentificationQuickMatch.Add(new QuickMatch(ComponentIdFields.SerialNumber, 0, 0, BasicValueTrim(serial)));

					}
					else
						ComponentIdentification.Add("Component Identification Data", BasicValueTrim(ComponentIdentificationRaw));
				}
				catch
				{ 
					ComponentIdentification.Add("Component Identification Data", BasicValueTrim(ComponentIdentificationRaw));
				}
			}
		}

		/// <summary>
		/// Values are bit positions within Flags, read by TestFlag.
		/// </summary>
		public enum ModuleFlags
		{
			IsPVSG,
		};

		/// <summary>
		/// Unknown is the first member, so newly created instances report Unknown until set.
		/// </summary>
		public enum ModuleIdBoolType
		{
			Unknown,
			Yes,
			No
		}
	}
}
