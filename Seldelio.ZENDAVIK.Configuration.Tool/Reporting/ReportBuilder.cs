/*
 * Writes one self-contained HTML report of the configuration held in DataManager.DataStore, then
 * compacts the written file's whitespace. GenerateReport drives the whole process. It opens the
 * output file and wraps it in an HtmlTextWriter. It inlines an embedded style sheet and script,
 * then writes one "segment" div per configuration area, passing repeated row layouts to the
 * private Write helpers, which all share the same writer. Each section queues attributes with
 * AddAttribute, opens a tag with RenderBeginTag and closes it with RenderEndTag, so every helper
 * must leave the tag stack balanced. Once the writers are disposed, the text is read back, passed
 * through two regular expressions and rewritten without line breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.J1939.Types;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Reporting
{
	/// <summary>
	/// Holds no state apart from the two compiled patterns. All data is read from the static
	/// DataManager.DataStore at call time, so the report reflects whatever configuration is loaded
	/// when GenerateReport runs.
	/// </summary>
	static class ReportBuilder
	{
		/// <summary>
		/// Matches a '&gt;' followed by a run of whitespace whose first character is not a space,
		/// such as a newline plus indentation after a tag. Replacing the match with '&gt;' joins
		/// the next tag or text onto the same line, while "&gt; text" with a leading space is left
		/// alone.
		/// </summary>
		private static readonly Regex RegexBetweenTags = new Regex(">(?! )\\s+", RegexOptions.Compiled);
		/// <summary>
		/// Matches a lazy run of whitespace that ends in a '&lt;' with at least two spaces directly
		/// before it, so space-indented tag openings lose their leading whitespace. The whole run
		/// plus the '&lt;' is replaced by a bare '&lt;'.
		/// </summary>
		private static readonly Regex RegexLineBreaks = new Regex("([\\n\\s])+?(?<= {2,})<", RegexOptions.Compiled);

		/// <summary>
		/// Queries WMI for the operating system caption and returns the first one found. When the
		/// query yields no rows, or the caption is null, FirstOrDefault and the null check produce
		/// "Unknown".
		/// </summary>
		private static string GetOSBaseName()
		{
			object system = new System.Management.ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<System.Management.ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
			return system != null ? system.ToString() : "Unknown";
		}

		/// <summary>
		/// fileName is the report path and is replaced if it already exists. Only the file-name
		/// part of sourceFileName is used, in the metadata table. An exception while building the
		/// HTML disposes the writers and propagates to the caller, whereas failures in the later
		/// compaction step are discarded.
		/// </summary>
		internal static void GenerateReport(string fileName, string sourceFileName)
		{
			// The three nested usings dispose in reverse order, flushing the HtmlTextWriter and
			// StreamWriter and closing the file. This must finish before the compaction step below
			// reopens the same path.
			using (var stream = System.IO.File.Create(fileName))
			{
				using (var output = new StreamWriter(stream))
				{
					using (var h = new HtmlTextWriter(output))
					{

						// AddAttribute queues attributes for the very next RenderBeginTag, and
						// RenderEndTag closes the most recently opened tag. Every section below
						// must therefore pair its begin and end calls exactly, or later content
						// nests inside the wrong element.
						h.RenderBeginTag(HtmlTextWriterTag.Html);
						h.RenderBeginTag(HtmlTextWriterTag.Head);
						// The style sheet is read from an assembly resource and written inside a
						// style element, so the report renders without any external CSS file.
						using (var style = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Seldelio.VSG.Configuration.Tool.Reporting.style.css"))
						{
							using (var streamReader = new StreamReader(style))
							{
								h.RenderBeginTag(HtmlTextWriterTag.Style);
								h.Write(streamReader.ReadToEnd());
								h.RenderEndTag();
							}
						}
						h.RenderBeginTag(HtmlTextWriterTag.Title);
						h.Write("PVSG Configuration Report: ");
						// The configuration label is HTML-encoded because it is configuration
						// data; the literal prefix before it is written raw.
						h.Write(HttpUtility.HtmlEncode(DataManager.DataStore.VersionInfo.Label));
						h.RenderEndTag();
						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.Body);
						// The embedded script goes first in the body. The checkbox in the extended
						// message filter section calls its toggleJ1939Fields function.
						using (var scripts = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Seldelio.VSG.Configuration.Tool.Reporting.scripts.js"))
						{
							using (var streamReader = new StreamReader(scripts))
							{
								h.AddAttribute("type", "text/javascript");
								h.RenderBeginTag(HtmlTextWriterTag.Script);
								h.Write(streamReader.ReadToEnd());
								h.RenderEndTag();
							}
						}
						// In the metadata table each row is a div with class "row" holding a bold
						// label cell and a value cell. The table layout comes from the classes,
						// not from table elements.
						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Configuration Metadata");
						h.RenderEndTag();
						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);

						h.AddAttribute("class", "row");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell right-bold");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Configuration");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write(HttpUtility.HtmlEncode(DataManager.DataStore.VersionInfo.Label));
						h.RenderEndTag();
						h.RenderEndTag();

						h.AddAttribute("class", "row");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell right-bold");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Version");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write(HttpUtility.HtmlEncode(DataManager.DataStore.VersionInfo.VersionString));
						h.RenderEndTag();
						h.RenderEndTag();

						h.AddAttribute("class", "row");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell right-bold");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Source File");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						// Path.GetFileName keeps only the last path component, so a source path
						// such as folder\sub\site.cfg appears as site.cfg.
						h.Write(HttpUtility.HtmlEncode(Path.GetFileName(sourceFileName)));
						h.RenderEndTag();
						h.RenderEndTag();

						h.AddAttribute("class", "row");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell right-bold");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Report Generated By");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("PVSG Configuration Tool (1051646) v");
						h.Write(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
						// Appends the OS caption and bitness. Environment.Is64BitOperatingSystem
						// reports the operating system's bitness, not that of the running process.
						h.Write(" on " + GetOSBaseName() + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"));
						h.RenderEndTag();
						h.RenderEndTag();

						h.AddAttribute("class", "row");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell right-bold");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Report Generated On");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						// The colon is escaped so it is written literally rather than as the
						// culture's time separator; MMM still gives a culture-dependent
						// abbreviated month name.
						h.Write(DateTime.Now.ToString("yyyy-MMM-dd HH\\:mm"));
						h.Write(" by ");
						// Identifies the account, domain and machine that produced the report, all
						// taken from Environment at run time.
						h.Write(Environment.UserName + "@" + Environment.UserDomainName + " via " + Environment.MachineName);
						h.RenderEndTag();
						h.RenderEndTag();

						// Closes the metadata table div and then its segment div, in that order.
						h.RenderEndTag();
						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Power Management");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						// The "row header" class marks the column-title row; data rows below use
						// plain "row".
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Wakeup Source");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Enabled");
						h.RenderEndTag();
						h.RenderEndTag();
						// Writes one row per configured wakeup source, in list order.
						foreach (var wakeupItem in DataManager.DataStore.WakeupSourceConfig.WakeupConfig)
						{
							// A source with no entry in WakeupSourceLookup produces no row, so the
							// table can be shorter than WakeupConfig.
							if (ConfigurationEditors.Types.WakeupSourceConfiguration.WakeupSourceLookup.ContainsKey(wakeupItem.Source))
							{
								h.AddAttribute("class", "row");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write(ConfigurationEditors.Types.WakeupSourceConfiguration.WakeupSourceLookup[wakeupItem.Source]);
								h.RenderEndTag();
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write(wakeupItem.Enabled ? "Yes" : "No");
								h.RenderEndTag();
								h.RenderEndTag();
							}
						}
						// Closes the wakeup table. The timeout and sleep-mode row below is written
						// straight into the segment, outside any "table" div.
						h.RenderEndTag();

						h.AddAttribute("class", "row");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell right-bold");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Wakeup timeout");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						// WakeupTimeout gets a fixed " seconds" suffix, so 30 is shown as "30
						// seconds".
						h.Write(DataManager.DataStore.WakeupSourceConfig.WakeupTimeout.ToString() + " seconds");
						h.RenderEndTag();
						h.AddAttribute("class", "cell right-bold");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Sleep Mode");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write(ConfigurationEditors.Types.WakeupSourceConfiguration.SleepPowerModeLookup[DataManager.DataStore.WakeupSourceConfig.SleepMode]);
						h.RenderEndTag();
						h.RenderEndTag();
						// Closes the Power Management segment.
						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Input Output Management");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.H4);
						h.Write("Output Configuration");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Input Source");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Enabled");
						h.RenderEndTag();
						h.RenderEndTag();
						// Output rows use InputSourceLookup with the same skip-unknown rule as the
						// Wi-Fi table below; only the source list differs.
						foreach (var input in DataManager.DataStore.IOManagementConfig.OutputIOConfig)
						{
							if (ConfigurationEditors.Types.IOManagementConfiguration.InputSourceLookup.ContainsKey(input.Source))
							{
								h.AddAttribute("class", "row");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write(ConfigurationEditors.Types.IOManagementConfiguration.InputSourceLookup[input.Source]);
								h.RenderEndTag();
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write(input.Enabled ? "Yes" : "No");
								h.RenderEndTag();
								h.RenderEndTag();
							}
						}
						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H4);
						h.Write("Wi-Fi Configuration");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Input Source");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Enabled");
						h.RenderEndTag();
						h.RenderEndTag();
						foreach (var input in DataManager.DataStore.IOManagementConfig.WifiIOConfig)
						{
							if (ConfigurationEditors.Types.IOManagementConfiguration.InputSourceLookup.ContainsKey(input.Source))
							{
								h.AddAttribute("class", "row");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write(ConfigurationEditors.Types.IOManagementConfiguration.InputSourceLookup[input.Source]);
								h.RenderEndTag();
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write(input.Enabled ? "Yes" : "No");
								h.RenderEndTag();
								h.RenderEndTag();
							}
						}
						h.RenderEndTag();

						// Closes the Input Output Management segment, which wraps both the output
						// and Wi-Fi tables.
						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("CAN Configuration");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("CAN Bus");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Bit Rate");
						h.RenderEndTag();
						h.RenderEndTag();
						// Writes one row per CAN port; the bit rate is translated through
						// BaudRateLookup instead of being shown as the raw value.
						foreach (var port in DataManager.DataStore.CANConfig.PortProperties)
						{
							h.AddAttribute("class", "row");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(HttpUtility.HtmlEncode(port.BusName));
							h.RenderEndTag();
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(ConfigurationEditors.Types.CANConfiguration.CANPortProperties.BaudRateLookup[port.BaudRate]);
							h.RenderEndTag();
							h.RenderEndTag();
						}
						h.RenderEndTag();

						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("CAN Bus Relationships");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Source Bus");
						h.RenderEndTag();
						// After "Source Bus", the header gets one column per CAN port in
						// PortProperties order. The matrix rows below line up with these columns
						// only if each row writes one cell per port.
						foreach (var port in DataManager.DataStore.CANConfig.PortProperties)
						{
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(HttpUtility.HtmlEncode(port.BusName));
							h.RenderEndTag();
						}
						h.RenderEndTag();

						// Each routing configuration becomes one matrix row: its bus name, then
						// one cell per destination bus.
						foreach (var router in DataManager.DataStore.CANRouterOptions.BusRoutingConfigurations)
						{
							h.AddAttribute("class", "row");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(HttpUtility.HtmlEncode(router.BusName));
							h.RenderEndTag();
							int relationsIndex = 0;
							// Walks five destination columns. The column equal to the row's own
							// bus is greyed out and consumes no relationship, so BusRelationships
							// is read through its own counter. For router.Bus = 2, columns 0 and 1
							// use BusRelationships[0] and [1], column 2 is grey, and columns 3 and
							// 4 use [2] and [3].
							for (var i = 0; i < 5; i++)
							{
								if (i == router.Bus)
								{
									h.AddAttribute("class", "cell");
									h.AddAttribute("style", "background:#ddd");
									h.RenderBeginTag(HtmlTextWriterTag.Div);
									h.RenderEndTag();
								}
								else
								{
									var relation = router.BusRelationships[relationsIndex];
									// The CSS class is chosen from the mode so pass and block
									// relationships are coloured differently. Every mode other
									// than Pass is styled as blocked.
									h.AddAttribute("class", "cell " + (relation.Mode == ConfigurationEditors.Types.CANRoutingOptions.BusRoutingConfiguration.FilterMode.Pass ? "pp-pass" : "pp-block"));
									h.RenderBeginTag(HtmlTextWriterTag.Div);
									// The mode enum is written through its name as the cell text.
									h.Write(relation.Mode);
									h.RenderEndTag();
									// Advances only for the other buses, so after the own-bus
									// column the relationship index stays one behind the column
									// index.
									relationsIndex++;
								}
							}
							h.RenderEndTag();
						}

						// Closes the matrix table and then the CAN Bus Relationships segment.
						h.RenderEndTag();
						h.RenderEndTag();

						// The 29-bit table is passed isExtended true, which adds the J1939 toggle,
						// the filter criteria row and the decoded J1939 columns. The 11-bit table
						// gets the plain columns only.
						WriteCANRoutingTableData(h, DataManager.DataStore.CANRoutingTable29Bit.RoutingTableEntries, "CAN Extended Message Filter List", true);
						WriteCANRoutingTableData(h, DataManager.DataStore.CANRoutingTable11Bit.RoutingTableEntries, "CAN Standard Message Filter List", false);

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("J1939 Configuration");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("CAN Bus");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("J1939 Capable");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Management Enabled");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Management Source Address");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Management NAME");
						h.RenderEndTag();
						h.RenderEndTag();
						// Writes one row per J1939 configuration, with the bus name, the
						// capability flag and the management flag.
						foreach (var config in DataManager.DataStore.J1939Configuration.J1939Configurations)
						{
							h.AddAttribute("class", "row");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(HttpUtility.HtmlEncode(config.CANBusName));
							h.RenderEndTag();
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(config.IsJ1939Enabled ? "Yes" : "No");
							h.RenderEndTag();
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(config.ManagementEnabled ? "Yes" : "No");
							h.RenderEndTag();
							// The address and NAME are shown only when both management and J1939
							// are enabled. Otherwise two "-" cells keep the row at five columns.
							if (config.ManagementEnabled && config.IsJ1939Enabled)
							{
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								// X2 pads to two hex digits, so an address of 5 prints as "0x05"
								// and 0xF9 as "0xF9".
								h.Write("0x" + config.ManagementSourceAddress.ToString("X2"));
								h.RenderEndTag();
								// Builds one comma-separated summary of the J1939 NAME fields in a
								// fixed order, from ECU instance through vehicle system instance.
								StringBuilder sb = new StringBuilder();
								sb.Append("ECU Instance: ");
								sb.Append(config.Name.EcuInstance);
								sb.Append(", Function: ");
								sb.Append(config.Name.Function);
								sb.Append(", Function Instance: ");
								sb.Append(config.Name.FunctionInstance);
								sb.Append(", Identity: ");
								sb.Append(config.Name.IdentityNumber);
								sb.Append(", Industry Group: ");
								sb.Append(config.Name.IndustryGroup);
								sb.Append(", Manufacturer: ");
								sb.Append(config.Name.ManufacturerCode);
								sb.Append(", Vehicle System: ");
								sb.Append(config.Name.VehicleSystem);
								sb.Append(", Vehicle System Instance: ");
								sb.Append(config.Name.VehicleSystemInstance);
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write(sb.ToString().TrimEnd(' ').TrimEnd(','));
								h.RenderEndTag();
							}
							else
							{
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write("-");
								h.RenderEndTag();
								h.AddAttribute("class", "cell");
								h.RenderBeginTag(HtmlTextWriterTag.Div);
								h.Write("-");
								h.RenderEndTag();
							}
							h.RenderEndTag();
						}
						h.RenderEndTag();

						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Network Configuration");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Property");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Setting");
						h.RenderEndTag();
						h.RenderEndTag();

						// Network settings are written as property/setting pairs through
						// WriteGenericSetting, which HTML-encodes both strings.
						WriteGenericSetting(h, "Ethernet Enabled", DataManager.DataStore.NetConfig.EthernetEnabled ? "Yes" : "No");
						WriteGenericSetting(h, "Ethernet Management Enabled", DataManager.DataStore.NetConfig.EthernetManagementEnabled ? "Yes" : "No");
						WriteGenericSetting(h, "Wireless Enabled", DataManager.DataStore.NetConfig.WirelessEnabled ? "Yes" : "No");
						WriteGenericSetting(h, "Ethernet Address Mode", ConfigurationEditors.Types.NetworkConfiguration.AddressModeLookup[DataManager.DataStore.NetConfig.EthernetAddressMode]);

						// The Ethernet mode decides which address rows appear. DHCPServer adds the
						// server address, mask and DHCP start and end; Static adds only the
						// address and mask; any other mode adds nothing.
						switch (DataManager.DataStore.NetConfig.EthernetAddressMode)
						{
							case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.DHCPServer:
								WriteGenericSetting(h, "Ethernet Server Address", DataManager.DataStore.NetConfig.EthernetStaticAddress.ToString());
								WriteGenericSetting(h, "Ethernet Network Mask", DataManager.DataStore.NetConfig.EthernetStaticNetmask.ToString());
								WriteGenericSetting(h, "Ethernet DHCP Start Address", DataManager.DataStore.NetConfig.EthernetDHCPStartAddress.ToString());
								WriteGenericSetting(h, "Ethernet DHCP End Address", DataManager.DataStore.NetConfig.EthernetDHCPEndAddress.ToString());
								break;
							case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.Static:
								WriteGenericSetting(h, "Ethernet Server Address", DataManager.DataStore.NetConfig.EthernetStaticAddress.ToString());
								WriteGenericSetting(h, "Ethernet Network Mask", DataManager.DataStore.NetConfig.EthernetStaticNetmask.ToString());
								break;
						}
						WriteGenericSetting(h, "Wireless Address Mode", ConfigurationEditors.Types.NetworkConfiguration.AddressModeLookup[DataManager.DataStore.NetConfig.WirelessAddressMode]);
						// The same mode-dependent rule applies to the wireless interface and its
						// own address fields.
						switch (DataManager.DataStore.NetConfig.WirelessAddressMode)
						{
							case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.DHCPServer:
								WriteGenericSetting(h, "Wireless Server Address", DataManager.DataStore.NetConfig.WirelessStaticAddress.ToString());
								WriteGenericSetting(h, "Wireless Network Mask", DataManager.DataStore.NetConfig.WirelessStaticNetmask.ToString());
								WriteGenericSetting(h, "Wireless DHCP Start Address", DataManager.DataStore.NetConfig.WirelessDHCPStartAddress.ToString());
								WriteGenericSetting(h, "Wireless DHCP End Address", DataManager.DataStore.NetConfig.WirelessDHCPEndAddress.ToString());
								break;
							case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.Static:
								WriteGenericSetting(h, "Wireless Server Address", DataManager.DataStore.NetConfig.WirelessStaticAddress.ToString());
								WriteGenericSetting(h, "Wireless Network Mask", DataManager.DataStore.NetConfig.WirelessStaticNetmask.ToString());
								break;
						}

						WriteGenericSetting(h, "Wireless Mode", ConfigurationEditors.Types.NetworkConfiguration.WirelessModeLookup[DataManager.DataStore.NetConfig.WirelessOpMode]);
						WriteGenericSetting(h, "Wireless SSID", DataManager.DataStore.NetConfig.WirelessSSID);
						WriteGenericSetting(h, "Wireless Security Mode", DataManager.DataStore.NetConfig.WirelessSecurity.ToString());
						WriteGenericSetting(h, "Wireless Security Key", DataManager.DataStore.NetConfig.WirelessSecurityKey);
						// The WEP key index row appears only when the security mode is WEP-based
						// and the radio is in infrastructure mode; any other combination leaves it
						// out.
						if (DataManager.DataStore.NetConfig.IsSecurityWEPBased() && DataManager.DataStore.NetConfig.WirelessOpMode == ConfigurationEditors.Types.NetworkConfiguration.WirelessMode.Infrastructure)
						{
							WriteGenericSetting(h, "WEP Security Key Index", DataManager.DataStore.NetConfig.WEPKeyIndex.ToString());
						}
						// The band goes through BandLookup for display text, while the channel on
						// the next row is printed as its number.
						WriteGenericSetting(h, "Wireless Band", ConfigurationEditors.Types.NetworkConfiguration.BandChannelConfig.BandLookup[DataManager.DataStore.NetConfig.WirelessFrequency.Band]);
						WriteGenericSetting(h, "Wireless Channel", DataManager.DataStore.NetConfig.WirelessFrequency.Channel.ToString());
						WriteGenericSetting(h, "Wireless Antenna Mode", DataManager.DataStore.NetConfig.AntennaMode.ToString());
						WriteGenericSetting(h, "Discovery Enabled", DataManager.DataStore.NetConfig.DiscoveryEnabled ? "Yes" : "No");
						WriteGenericSetting(h, "Discovery Port", DataManager.DataStore.NetConfig.DiscoveryPort.ToString());
						WriteGenericSetting(h, "Communication Port", DataManager.DataStore.NetConfig.CommsPort.ToString());

						h.RenderEndTag();
						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Time/Date Configuration");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Property");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Setting");
						h.RenderEndTag();
						h.RenderEndTag();

						// The source enum is written by name; the switch below adds detail rows
						// for some sources.
						WriteGenericSetting(h, "Time/Date Source", DataManager.DataStore.TimeDateConfig.Source.ToString());

						// Only the J1939 source adds rows; every other source shows just the
						// source row.
						switch (DataManager.DataStore.TimeDateConfig.Source)
						{
							case ConfigurationEditors.Types.TimeDateConfiguration.TimeDateSource.J1939:
								// The bus is stored zero-based and shown one-based, so
								// J1939SourceBus 0 appears as "1".
								WriteGenericSetting(h, "J1939 Physical Interface", (DataManager.DataStore.TimeDateConfig.J1939SourceBus + 1).ToString());
								WriteGenericSetting(h, "J1939 Time/Date Provider Source Address", "0x" + DataManager.DataStore.TimeDateConfig.J1939SourceAddress.ToString("X2"));
								break;
						}
						h.RenderEndTag();
						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("System Module Configuration");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Property");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Setting");
						h.RenderEndTag();
						h.RenderEndTag();

						// Each module-manager policy value is translated to display text through
						// its own lookup before it is written.
						WriteGenericSetting(h, "When a module is missing", ConfigurationEditors.Types.ModuleIdentityTypes.MissingModuleActionsLookup[DataManager.DataStore.ModuleManager.MissingModuleAction]);
						WriteGenericSetting(h, "When matching a module, match", ConfigurationEditors.Types.ModuleIdentityTypes.ModuleCheckModesLookup[DataManager.DataStore.ModuleManager.ModuleCheckMode]);
						WriteGenericSetting(h, "When an unknown module is detected", ConfigurationEditors.Types.ModuleIdentityTypes.UnknownModuleActionsLookup[DataManager.DataStore.ModuleManager.UnknownModuleAction]);
						WriteGenericSetting(h, "Before checking for modules, wait for", ConfigurationEditors.Types.ModuleIdentityTypes.ModuleCheckHoldOffTimesLookup[DataManager.DataStore.ModuleManager.ModuleCheckHoldOffTime]);
						WriteGenericSetting(h, "Programming concurrency policy", ConfigurationEditors.Types.ModuleIdentityTypes.ConcurrencyOptionsLookup[DataManager.DataStore.ModuleManager.ConcurrencyPolicy]);
						// Closes only the settings table. The modules tables that follow stay
						// inside the System Module Configuration segment until its closing call
						// after the plugin table.
						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("System Modules");
						h.RenderEndTag();

						// This table uses real table, tr and td elements, unlike the div tables
						// elsewhere, because WriteModuleConfig uses rowspan, which only works on
						// table cells.
						h.AddAttribute("class", "t-table");
						h.RenderBeginTag(HtmlTextWriterTag.Table);
						h.RenderBeginTag(HtmlTextWriterTag.Tr);
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Core ID");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Optional");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Title");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Identity");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("J1939 NAME Match");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Software ID Match");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Component ID Match");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Module Software");
						h.RenderEndTag();
						h.RenderEndTag();

						// Writes one tr per module identity under this header row, still inside
						// the open table.
						WriteModuleConfig(h);

						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("System Module Software");
						h.RenderEndTag();

						h.AddAttribute("class", "t-table");
						h.RenderBeginTag(HtmlTextWriterTag.Table);
						h.RenderBeginTag(HtmlTextWriterTag.Tr);
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Name");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Modules Used On");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("File Name");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Description");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Size");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Summary");
						h.RenderEndTag();
						h.RenderBeginTag(HtmlTextWriterTag.Th);
						h.Write("Created");
						h.RenderEndTag();
						h.RenderEndTag();

						// Writes one tr per software archive item, matching the seven headers
						// above.
						WriteModuleSoftwareConfig(h);

						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("System Module Programming Plugins");
						h.RenderEndTag();

						// The plugin list uses the div layout. WriteCustomAppData writes its own
						// header row and keeps only programming plugins.
						h.AddAttribute("class", "t-table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						WriteCustomAppData(h, ConfigurationEditors.Types.CustomApplicationManager.CustomApplication.CoreType.ProgrammingPlugin);
						h.RenderEndTag();

						// Closes the System Module Configuration segment opened before the
						// settings table.
						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("User Management");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Username");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Display Name");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Description");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Can Login?");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Authentication Mode");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Permissions");
						h.RenderEndTag();
						h.RenderEndTag();

						// Writes the rows in Users order; each permissions cell lists only the
						// allowed permissions.
						WriteUserData(h);

						h.RenderEndTag();
						h.RenderEndTag();

						// The Logging segment holds several sub-tables, each opened and closed in
						// turn; only the final closing call of the section ends the segment.
						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Logging");
						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Fault Logging");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Module");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("SPN");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("FMI");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Debounce Time");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Fault Code");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Description");
						h.RenderEndTag();
						h.RenderEndTag();

						// Writes one row per configured fault under this header.
						WriteFaultLoggingData(h);

						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Fault Logging Settings");
						h.RenderEndTag();
						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Property");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Setting");
						h.RenderEndTag();
						h.RenderEndTag();

						// The action taken when the fault log is full is shown through its lookup
						// text.
						WriteGenericSetting(h, "When fault log is full", ConfigurationEditors.Types.FaultLoggingConfiguration.FaultLogFullActionLookup[DataManager.DataStore.LoggingConfig.FaultLoggingConfig.LogFullAction]);
						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Fault Logging Metadata");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Metadata");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Enabled");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Details");
						h.RenderEndTag();
						h.RenderEndTag();

						WriteFaultLoggingMetadataData(h);

						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("CAN Logging");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("CAN Bus");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Enabled");
						h.RenderEndTag();
						h.RenderEndTag();

						// Writes one row per CAN logging port, with the encoded bus name and the
						// enabled flag.
						foreach (var busSetting in DataManager.DataStore.LoggingConfig.CANLoggingConfig.PortProperties)
						{
							h.AddAttribute("class", "row");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(HttpUtility.HtmlEncode(busSetting.BusName));
							h.RenderEndTag();
							h.AddAttribute("class", "cell");
							h.RenderBeginTag(HtmlTextWriterTag.Div);
							h.Write(busSetting.Enabled ? "Yes" : "No");
							h.RenderEndTag();
							h.RenderEndTag();
						}
						h.RenderEndTag();

						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("CAN Logging Settings");
						h.RenderEndTag();
						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Property");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Setting");
						h.RenderEndTag();
						h.RenderEndTag();

						WriteGenericSetting(h, "When CAN log is full", ConfigurationEditors.Types.CANLoggingConfiguration.CANLogFullActionLookup[DataManager.DataStore.LoggingConfig.CANLoggingConfig.LogFullAction]);

						h.RenderEndTag();

						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Storage Configuration");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "row header");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("Storage Type");
						h.RenderEndTag();
						h.AddAttribute("class", "cell");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.Write("User Limit");
						h.RenderEndTag();
						h.RenderEndTag();

						// Storage rows reuse WriteGenericSetting, so each storage name and its
						// occupancy string form one row under the two-column header.
						foreach (var setting in DataManager.DataStore.StorageManager.StorageControl)
						{
							WriteGenericSetting(h, setting.Name, setting.PercentageOccupancyString);
						}

						h.RenderEndTag();

						h.RenderEndTag();

						h.AddAttribute("class", "segment");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						h.RenderBeginTag(HtmlTextWriterTag.H3);
						h.Write("Custom Applications");
						h.RenderEndTag();

						h.AddAttribute("class", "table");
						h.RenderBeginTag(HtmlTextWriterTag.Div);
						// Uses the same helper as the plugin table, filtered to the custom
						// application type instead.
						WriteCustomAppData(h, ConfigurationEditors.Types.CustomApplicationManager.CustomApplication.CoreType.CustomApplication);

						h.RenderEndTag();

						h.RenderEndTag();

						h.AddAttribute("class", "copyright");
						h.RenderBeginTag(HtmlTextWriterTag.P);
						// Written raw through string.Format so the anchor element and the entity
						// stay as markup.
						h.Write(string.Format("Copyright <a href=\"http://www.examplecontrols.example/\">Example Controls Corporation</a>, &copy {0}. All rights reserved.", "2015-2019"));
						h.RenderEndTag();

						// Closes body and then html; the using blocks then flush and close the
						// file.
						h.RenderEndTag();
						h.RenderEndTag();
					}
				}
			}
			// Compaction pass on the finished file, run only after the writers above are disposed,
			// so all buffered output is already on disk. Any exception from reading or rewriting
			// is discarded and GenerateReport still returns normally.
			try
			{
				var fileData = System.IO.File.ReadAllText(fileName);
				// Order matters. The first pattern joins tags separated by newline-led whitespace.
				// The second then removes space-indented runs before '<', which the first skipped
				// because they start with a space.
				fileData = RegexBetweenTags.Replace(fileData, ">");
				fileData = RegexLineBreaks.Replace(fileData, "<");
				using (System.IO.StreamWriter writer = System.IO.File.CreateText(fileName))
				{
					// Trim drops the outer whitespace, and Replace removes every remaining
					// platform newline, including those AppendLine put into the module identity
					// cells, so the report becomes a single line. File.CreateText truncates the
					// file before writing.
					writer.Write(fileData.Trim().Replace(Environment.NewLine, string.Empty));
				}
			}
			catch
			{
				//Eat the exception.
			}
		}

		/// <summary>
		/// Writes one table row per software archive item: name, usage count, original file name,
		/// description, size, extra info and an added/edited history cell.
		/// </summary>
		private static void WriteModuleSoftwareConfig(HtmlTextWriter h)
		{
			foreach (var module in DataManager.DataStore.ModuleManager.ModuleSoftware.Software)
			{
				h.AddAttribute("class", "t-row");
				h.RenderBeginTag(HtmlTextWriterTag.Tr);
				h.RenderBeginTag(HtmlTextWriterTag.Td);
				h.Write(HttpUtility.HtmlEncode(module.Name));
				h.RenderEndTag();
				h.RenderBeginTag(HtmlTextWriterTag.Td);
				// The usage figure comes from ModuleManager.SoftwareUsedCount, called with this
				// item's Uid.
				h.Write(DataManager.DataStore.ModuleManager.SoftwareUsedCount(module.Uid).ToString());
				h.RenderEndTag();
				h.RenderBeginTag(HtmlTextWriterTag.Td);
				h.Write(HttpUtility.HtmlEncode(module.OriginalFileName));
				h.RenderEndTag();
				h.RenderBeginTag(HtmlTextWriterTag.Td);
				h.Write(HttpUtility.HtmlEncode(module.Description));
				h.RenderEndTag();
				h.RenderBeginTag(HtmlTextWriterTag.Td);
				// When Data is null the size cell shows "* Invalid *"; otherwise FileSizeToString
				// formats the byte length.
				h.Write(module.Data != null ? ConfigurationEditors.Types.SoftwareArchive.SoftwareItem.FileSizeToString(module.Data.Length) : "* Invalid *");
				h.RenderEndTag();
				h.RenderBeginTag(HtmlTextWriterTag.Td);
				h.Write(HttpUtility.HtmlEncode(module.ExtraInfo));
				h.RenderEndTag();
				// The history cell is built as HTML. Names are encoded one by one while the "<br
				// />" separator stays markup, which is why the cell is written with h.Write and
				// not through WriteGenericSetting.
				StringBuilder addEditString = new StringBuilder();
				addEditString.Append("Added by " + HttpUtility.HtmlEncode(module.AddedBy));
				addEditString.Append(" on ");
				// AddedOn is treated as a tick count. The date and time use the current culture's
				// short date and long time patterns.
				DateTime addEditDate = new DateTime(module.AddedOn);
				addEditString.Append(addEditDate.ToShortDateString());
				addEditString.Append(" @ ");
				addEditString.Append(addEditDate.ToLongTimeString());
				// The edit line is added only when EditedBy has text; otherwise EditedOn is not
				// shown.
				if (!string.IsNullOrEmpty(module.EditedBy))
				{
					addEditString.Append("<br />Last edited by " + HttpUtility.HtmlEncode(module.EditedBy));
					addEditString.Append(" on ");
					addEditDate = new DateTime(module.EditedOn);
					addEditString.Append(addEditDate.ToShortDateString());
					addEditString.Append(" @ ");
					addEditString.Append(addEditDate.ToLongTimeString());
				}
				h.RenderBeginTag(HtmlTextWriterTag.Td);
				h.Write(addEditString.ToString());
				h.RenderEndTag();
				h.RenderEndTag();
			}
		}

		/// <summary>
		/// Writes the System Modules rows: one tr per identity of each module. The core ID and
		/// optional flag cells span all of that module's rows.
		/// </summary>
		private static void WriteModuleConfig(HtmlTextWriter h)
		{
			foreach (var module in DataManager.DataStore.ModuleManager.Modules)
			{
				// A module whose NumIdentities is 0 contributes no rows.
				for (var i = 0; i < module.NumIdentities; i++)
				{
					h.AddAttribute("class", "t-row");
					h.RenderBeginTag(HtmlTextWriterTag.Tr);
					// Only the first row carries the spanning cells. With NumIdentities 3 the
					// first tr has eight cells and the next two have six, and rowspan="3" fills
					// them out to eight columns.
					if (i == 0)
					{
						h.AddAttribute("rowspan", module.NumIdentities.ToString());
						h.RenderBeginTag(HtmlTextWriterTag.Td);
						h.Write(HttpUtility.HtmlEncode(module.IdentityShortText));
						h.RenderEndTag();

						h.AddAttribute("rowspan", module.NumIdentities.ToString());
						h.RenderBeginTag(HtmlTextWriterTag.Td);
						h.Write(module.Optional ? "Yes" : "No");
						h.RenderEndTag();
					}

					// The cells below read the module's ...Current properties and
					// SelectedIdentityText, so this call has to come before any of them in each
					// pass.
					module.SelectAlternateIdentity(i);
					h.RenderBeginTag(HtmlTextWriterTag.Td);
					h.Write(HttpUtility.HtmlEncode(module.TitleCurrent));
					h.RenderEndTag();
					h.RenderBeginTag(HtmlTextWriterTag.Td);
					h.Write(HttpUtility.HtmlEncode(module.SelectedIdentityText));
					h.RenderEndTag();

					// If matching is off, or every NAME field is null, the cell reads "None".
					if (module.MatchJ1939Name)
					{
						StringBuilder sB = new StringBuilder();
						// Each NAME field is checked for null. Only fields that are set are
						// listed, each ending in "<br />" so it shows on its own line.
						if (module.J1939NameFieldCurrent.ArbAddressCapable != null)
						{
							sB.Append("Arb Address Capable: ");
							sB.Append(module.J1939NameFieldCurrent.ArbAddressCapable);
							sB.Append("<br />");
						}

						if (module.J1939NameFieldCurrent.EcuInstance != null)
						{
							sB.Append("ECU Instance: ");
							sB.Append(module.J1939NameFieldCurrent.EcuInstance);
							sB.Append("<br />");
						}

						if (module.J1939NameFieldCurrent.Function != null)
						{
							sB.Append("Function: ");
							sB.Append(module.J1939NameFieldCurrent.Function);
							sB.Append("<br />");
						}

						if (module.J1939NameFieldCurrent.FunctionInstance != null)
						{
							sB.Append("Function Instance: ");
							sB.Append(module.J1939NameFieldCurrent.FunctionInstance);
							sB.Append("<br />");
						}

						if (module.J1939NameFieldCurrent.IdentityNumber != null)
						{
							sB.Append("Identity: ");
							sB.Append(module.J1939NameFieldCurrent.IdentityNumber);
							sB.Append("<br />");
						}

						if (module.J1939NameFieldCurrent.IndustryGroup != null)
						{
							sB.Append("Industry Group: ");
							sB.Append(module.J1939NameFieldCurrent.IndustryGroup);
							sB.Append("<br />");
						}

						if (module.J1939NameFieldCurrent.ManufacturerCode != null)
						{
							sB.Append("Manufacturer: ");
							sB.Append(module.J1939NameFieldCurrent.ManufacturerCode);
							sB.Append("<br />");
						}

						if (module.J1939NameFieldCurrent.VehicleSystem != null)
						{
							sB.Append("Vehicle System: ");
							sB.Append(module.J1939NameFieldCurrent.VehicleSystem);
							sB.Append("<br />");
						}

						if (module.J1939NameFieldCurrent.VehicleSystemInstance != null)
						{
							sB.Append("Vehicle System Instance: ");
							sB.Append(module.J1939NameFieldCurrent.VehicleSystemInstance);
							sB.Append("<br />");
						}

						h.RenderBeginTag(HtmlTextWriterTag.Td);
						h.Write(sB.Length > 0 ? sB.ToString() : "None");
						h.RenderEndTag();
					}
					else
					{
						h.RenderBeginTag(HtmlTextWriterTag.Td);
						h.Write("None");
						h.RenderEndTag();
					}

					if (module.MatchSoftwareId)
					{
						StringBuilder softId = new StringBuilder();
						// Each field's display string is encoded and followed by "<br />".
						// AppendLine also adds a newline, which the final compaction strips. An
						// empty FieldsUI gives "None".
						foreach (var field in module.SoftwareIdCurrent.FieldsUI)
						{
							softId.AppendLine(HttpUtility.HtmlEncode(field.DisplayString) + "<br />");
						}

						h.RenderBeginTag(HtmlTextWriterTag.Td);
						h.Write(softId.Length > 0 ? softId.ToString() : "None");
						h.RenderEndTag();
					}
					else
					{
						h.RenderBeginTag(HtmlTextWriterTag.Td);
						h.Write("None");
						h.RenderEndTag();
					}

					if (module.MatchComponentId)
					{
						StringBuilder compId = new StringBuilder();
						foreach (var field in module.ComponentIdCurrent.FieldsUI)
						{
							compId.AppendLine(HttpUtility.HtmlEncode(field.DisplayString) + "<br />");
						}

						h.RenderBeginTag(HtmlTextWriterTag.Td);
						h.Write(compId.Length > 0 ? compId.ToString() : "None");
						h.RenderEndTag();
					}
					else
					{
						h.RenderBeginTag(HtmlTextWriterTag.Td);
						h.Write("None");
						h.RenderEndTag();
					}

					h.RenderBeginTag(HtmlTextWriterTag.Td);
					// GetSoftware resolves the identity's software Uid; when it returns null the
					// cell shows "None".
					var software = DataManager.DataStore.ModuleManager.ModuleSoftware.GetSoftware(module.ModuleSoftwareCurrent.ModuleSoftwareUid);
					if (software != null)
					{
						string mechanism = "unknown";
						if (module.ModuleSoftwareCurrent.ModuleSoftwareDownloadMechanism == ConfigurationEditors.Types.ModuleIdentity.SoftwareDownloadMechanism.Custom)
						{
							// Takes the first custom application that is a programming plugin and
							// whose Uid equals the identity's provider. If none matches, mechanism
							// stays "unknown".
							var customApp = DataManager.DataStore.CustomAppManager.CustomApps.FirstOrDefault(x => x.Type == ConfigurationEditors.Types.CustomApplicationManager.CustomApplication.CoreType.ProgrammingPlugin &&
																											x.Uid == module.ModuleSoftwareCurrent.CustomDownloadMechanismProvider);
							if (customApp != null)
							{
								mechanism = string.Format("a custom handler ({0})", customApp.Name);
							}
						}
						else
						{
							// Any mechanism other than Custom is described through
							// SoftwareDownloadMechanismLookup.
							mechanism = ConfigurationEditors.Types.ModuleIdentity.SoftwareDownloadMechanismLookup[module.ModuleSoftwareCurrent.ModuleSoftwareDownloadMechanism];
						}
						// Produces text such as "<software name>, programmed using a custom
						// handler (<plugin name>)", with both parts encoded.
						h.Write(string.Format("{0}, programmed using {1}", HttpUtility.HtmlEncode(software.Name), HttpUtility.HtmlEncode(mechanism)));
					}
					else
					{
						h.Write("None");
					}
					h.RenderEndTag();
					h.RenderEndTag();
				}
			}
		}

		/// <summary>
		/// Writes one two-cell row into whatever table div is currently open. Both label and value
		/// are HTML-encoded, so callers cannot pass markup through it.
		/// </summary>
		private static void WriteGenericSetting(HtmlTextWriter h, string property, string setting)
		{
			h.AddAttribute("class", "row");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write(HttpUtility.HtmlEncode(property));
			h.RenderEndTag();
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write(HttpUtility.HtmlEncode(setting));
			h.RenderEndTag();
			h.RenderEndTag();
		}

		/// <summary>
		/// Writes one six-cell row per user, in list order, into the open user table.
		/// </summary>
		private static void WriteUserData(HtmlTextWriter h)
		{
			foreach (var user in DataManager.DataStore.UserManager.Users)
			{
				h.AddAttribute("class", "row");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(user.Username));
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(user.DisplayName));
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(user.Description));
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(user.CanLoginInteractivelyString);
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(user.AuthModeString);
				h.RenderEndTag();

				// Allowed permissions are joined as "A, B, ", and the trailing ", " is trimmed to
				// give "A, B". A user with nothing allowed gets an empty cell.
				StringBuilder sB = new StringBuilder();
				foreach (var permission in user.Permissions.Permissions)
				{
					if (permission.Allowed)
					{
						sB.Append(ConfigurationEditors.Types.PermissionTable.PermissionLookupTable[permission.Permission]);
						sB.Append(", ");
					}
				}

				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(sB.ToString().TrimEnd(' ').TrimEnd(','));
				h.RenderEndTag();

				h.RenderEndTag();
			}
		}

		/// <summary>
		/// Writes one row per configured fault. Text fields are encoded, SPN and FMI are printed as
		/// numbers, and the debounce time gets a " ms" suffix, so 250 becomes "250 ms".
		/// </summary>
		private static void WriteFaultLoggingData(HtmlTextWriter h)
		{
			foreach (var logged in DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults)
			{

				h.AddAttribute("class", "row");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(logged.SourceSummaryText));
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(logged.SPN.ToString());
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(logged.FMI.ToString());
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(logged.DebounceTime.ToString() + " ms");
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(logged.Code));
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(logged.Description));
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(logged.CANLogTrigger));
				h.RenderEndTag();
				h.RenderEndTag();
			}
		}

		/// <summary>
		/// Writes a header row, then one row per custom application of the given type, into the
		/// table div the caller opened; the caller must close it.
		/// </summary>
		private static void WriteCustomAppData(HtmlTextWriter h, ConfigurationEditors.Types.CustomApplicationManager.CustomApplication.CoreType type)
		{
			//CustomApp Row
			h.AddAttribute("class", "row header");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write("Name");
			h.RenderEndTag();
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write("Description");
			h.RenderEndTag();
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write("Summary");
			h.RenderEndTag();
			h.RenderEndTag();
			// The Where filter keeps the stored order of CustomApps.
			foreach (var plugin in DataManager.DataStore.CustomAppManager.CustomApps.Where(x => x.Type == type))
			{
				h.AddAttribute("class", "row");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(plugin.Name));
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(plugin.Description));
				h.RenderEndTag();
				StringBuilder sB = new StringBuilder();
				// The summary cell holds three lines separated by "<br />": version and build
				// date, last editor with EditedOn read as ticks and shown as a long date, and
				// signing details. Each value is encoded on its own so the separators stay markup.
				sB.Append(string.Format("{0} built on {1}<br />", HttpUtility.HtmlEncode(plugin.ApplicationMetadata.Version), HttpUtility.HtmlEncode(plugin.ApplicationMetadata.BuildDateString)));
				sB.Append(string.Format("Last edited by {0} on {1}<br />", HttpUtility.HtmlEncode(plugin.EditedBy), new DateTime(plugin.EditedOn).ToLongDateString()));
				sB.Append(string.Format("Signed by {0} using certificate {1} who was authorised by {2}<br />",
					HttpUtility.HtmlEncode(plugin.ApplicationMetadata.SignedBy), HttpUtility.HtmlEncode(plugin.ApplicationMetadata.CertificateSerialNumber), HttpUtility.HtmlEncode(plugin.ApplicationMetadata.AuthorisedBy)));

				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(sB.ToString());
				h.RenderEndTag();
				h.RenderEndTag();
			}
		}

		/// <summary>
		/// Writes the single Engine Hours row. The details cell is empty when engine hours are not
		/// logged.
		/// </summary>
		private static void WriteFaultLoggingMetadataData(HtmlTextWriter h)
		{
			h.AddAttribute("class", "row");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write("Engine Hours");
			h.RenderEndTag();
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write(DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Metadata.LogEngineHours ? "Yes" : "No");
			h.RenderEndTag();
			StringBuilder sB = new StringBuilder();
			if (DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Metadata.LogEngineHours)
			{
				sB.Append("Logging engine hours as fault metadata from module ");
				sB.Append(HttpUtility.HtmlEncode(DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursSourceSummaryText));
				sB.Append(". Engine hours are ");
				// EngineHoursRequest true gives "Engine hours are requested."; false gives "Engine
				// hours are not requested."
				sB.Append(DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursRequest ? string.Empty : "not ");
				sB.Append("requested.");
			}
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write(sB.ToString());
			h.RenderEndTag();
			h.RenderEndTag();
		}

		/// <summary>
		/// Writes a whole segment for one message filter table: the title, the optional J1939
		/// controls, the header row, and one row per entry sorted by source bus and then message
		/// ID.
		/// </summary>
		private static void WriteCANRoutingTableData(HtmlTextWriter h, List<ConfigurationEditors.Types.CANRoutingTableEntry> table, string title, bool isExtended)
		{
			h.AddAttribute("class", "segment");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.RenderBeginTag(HtmlTextWriterTag.H3);
			h.Write(title);
			h.RenderEndTag();

			if (isExtended)
			{
				// The checkbox's onclick calls toggleJ1939Fields from the script inlined in the
				// body. The J1939 header and row cells below share the class j1939-fields, so they
				// can be selected as one group.
				h.AddAttribute("class", "routing-table-control");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.AddAttribute("type", "checkbox");
				h.AddAttribute("name", "chkShowJ1939Fields");
				h.AddAttribute("onclick", "toggleJ1939Fields()");
				h.RenderBeginTag(HtmlTextWriterTag.Input);
				h.RenderEndTag();
				h.Write("Show J1939 Fields");
				h.RenderEndTag();

				h.AddAttribute("class", "table");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.AddAttribute("class", "row");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.AddAttribute("class", "cell right-bold");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write("Filter Criteria");
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				// The routing mode, shown as "Filter Criteria", appears only above the extended
				// table and is translated through RoutingModeLookup.
				h.Write(ConfigurationEditors.Types.CANRoutingOptions.RoutingModeLookup[DataManager.DataStore.CANRouterOptions.RouteMode]);
				h.RenderEndTag();
				h.RenderEndTag();
				h.RenderEndTag();
			}

			h.AddAttribute("class", "table");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.AddAttribute("class", "row header");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write("Message Identifier");
			h.RenderEndTag();

			// These header cells depend on the same isExtended flag as the row cells below, which
			// keeps the column counts aligned.
			if (isExtended)
			{
				h.AddAttribute("class", "cell j1939-fields");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write("J1939 Priority");
				h.RenderEndTag();
				h.AddAttribute("class", "cell j1939-fields");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write("J1939 PGN");
				h.RenderEndTag();
				h.AddAttribute("class", "cell j1939-fields");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write("J1939 Source Address");
				h.RenderEndTag();
			}

			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write("Source Bus");
			h.RenderEndTag();
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write("Destination Routes");
			h.RenderEndTag();
			h.AddAttribute("class", "cell");
			h.RenderBeginTag(HtmlTextWriterTag.Div);
			h.Write("Notes");
			h.RenderEndTag();
			h.RenderEndTag();

			// Sorting by SourceBus and then MessageId groups entries per bus. OrderBy yields a new
			// sequence and leaves the passed list in its own order.
			foreach (var router in table.OrderBy(x => x.SourceBus).ThenBy(x => x.MessageId))
			{
				h.AddAttribute("class", "row");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				// "X" gives unpadded hex, so identifier 0x123 prints as "0x123" and 0x18FEF100 as
				// "0x18FEF100".
				h.Write("0x" + router.Identifier.ToString("X"));
				h.RenderEndTag();
				if (isExtended)
				{
					// For the extended table the identifier is wrapped in an extended CANFrame,
					// and J1939Message reads priority, PGN and source address from that frame.
					CANFrame f = new CANFrame()
					{
						Identifier = router.Identifier,
						FrameType = CANFrameType.Extended
					};
					J1939Message m = new J1939Message(f);
					h.AddAttribute("class", "cell j1939-fields");
					h.RenderBeginTag(HtmlTextWriterTag.Div);
					h.Write(m.Priority.ToString());
					h.RenderEndTag();
					h.AddAttribute("class", "cell j1939-fields");
					h.RenderBeginTag(HtmlTextWriterTag.Div);
					h.Write("0x" + m.PGN.ToString("X"));
					h.RenderEndTag();
					h.AddAttribute("class", "cell j1939-fields");
					h.RenderBeginTag(HtmlTextWriterTag.Div);
					// X2 pads the source address to two digits, so 3 prints as "0x03".
					h.Write("0x" + m.SourceAddress.ToString("X2"));
					h.RenderEndTag();
				}

				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				// SourceBus is zero-based and shown one-based, so 0 appears as "1".
				h.Write((router.SourceBus + 1).ToString());
				h.RenderEndTag();
				StringBuilder busSB = new StringBuilder();
				// Only enabled routes are listed, one-based. Enabled Ids 1 and 3 build "2, 4, ",
				// which the trims reduce to "2, 4"; with none enabled the cell is empty.
				foreach (var bus in router.Routes)
				{
					if (bus.Enabled)
					{
						busSB.Append((bus.Id + 1).ToString() + ", ");
					}
				}

				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(busSB.ToString().TrimEnd(' ').TrimEnd(','));
				h.RenderEndTag();
				h.AddAttribute("class", "cell");
				h.RenderBeginTag(HtmlTextWriterTag.Div);
				h.Write(HttpUtility.HtmlEncode(router.Comment));
				h.RenderEndTag();

				h.RenderEndTag();
			}
			// Closes the filter table and then the segment opened at the start of this method.
			h.RenderEndTag();

			h.RenderEndTag();
		}
	}
}
