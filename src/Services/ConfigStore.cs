/*
 * Persists the control panel's own settings, its list of named presets, and one client
 * configuration file per audio client, all as INI-style text under the application's base
 * directory. Each preset owns a subfolder of the config folder, and ClientConfigDir follows
 * ActivePresetId, so calls that read or write client files act on whichever preset is active at
 * that moment. LoadPresets sets ActivePresetId and rewrites presets.ini, so it should run before
 * LoadClients, SaveClient or DeleteClient. Client files are produced by filling placeholders in a
 * fixed template and are read back through a flat key lookup. The default preset can also pick up
 * client files that sit directly in the config folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RackLinkControlPanel.Models;

namespace RackLinkControlPanel.Services
{
    /// <summary>
    /// Mutable holder passed between LoadSettings and SaveSettings; LaunchWithWindows round-trips
    /// through the registry rather than config.ini.
    /// </summary>
    public sealed class AppSettings
    {
        public AppSettings(int clientPrefix, bool autoDiscovery, string serverAddress, int serverPort, bool launchWithWindows, bool startMinimizedToTray, int windowWidth, int windowHeight, string languageCode)
        {
            ClientPrefix = clientPrefix;
            AutoDiscovery = autoDiscovery;
            ServerAddress = serverAddress;
            ServerPort = serverPort;
            LaunchWithWindows = launchWithWindows;
            StartMinimizedToTray = startMinimizedToTray;
            WindowWidth = windowWidth;
            WindowHeight = windowHeight;
            LanguageCode = languageCode;
        }

        public int ClientPrefix { get; set; }
        public bool AutoDiscovery { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public bool LaunchWithWindows { get; set; }
        public bool StartMinimizedToTray { get; set; }
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        public string LanguageCode { get; set; }
    }

    /// <summary>
    /// All paths hang off AppDomain.CurrentDomain.BaseDirectory, so stored files live next to the
    /// executable: config.ini, presets.ini and a config folder with one subfolder per preset id.
    /// </summary>
    internal sealed class ConfigStore
    {
        /// <summary>
        /// Cap on how many client files LoadClients accepts; any further files are ignored.
        /// </summary>
        public const int MaxClients = 8;
        public const string DefaultPresetId = "default";
        public const string DefaultPresetName = "Default";

        private const string ClientTemplate =
            "; RackLinkEngine client configuration\n\n" +
            "[network]\n" +
            "server_ip=@IP@\n" +
            "server_port=@PORT@\n" +
            "client_id=@ID@\n" +
            "discovery_timeout_ms=500\n" +
            "discovery_broadcast=1\n\n" +
            "[protocol]\n" +
            "announce_period_ms=1000\n\n" +
            "[latency]\n" +
            "latency_mode=@LATENCYMODE@\n" +
            "client_latency_blocks=@CLIENTLATENCYBLOCKS@\n\n" +
            "[racklink]\n" +
            "driver_inputs=@RACKINPUT@\n" +
            "driver_outputs=@RACKOUTPUT@\n\n" +
            "[asio]\n" +
            "driver_name=@DEVICE@\n" +
            "input_map=@INPUT@\n" +
            "output_map=@OUTPUT@\n\n" +
            "[socket]\n" +
            "recv_buffer_bytes=1048576\n" +
            "send_buffer_bytes=1048576\n\n" +
            "[transport]\n" +
            "udp_payload_bytes=1200\n\n";

        /// <summary>
        /// Passing false to UTF8Encoding means no byte order mark is written at the start of each
        /// file.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Folder holding one subfolder per preset; the default preset may also fall back to .ini
        /// files placed directly here.
        /// </summary>
        public string ConfigRootDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"); }
        }

        /// <summary>
        /// Recomputed on each read from ActivePresetId, so reassigning the id, as
        /// SavePresetSnapshot does temporarily, redirects every later client read or write.
        /// </summary>
        public string ClientConfigDir
        {
            get { return GetPresetConfigDir(ActivePresetId); }
        }

        public string ConfigPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"); }
        }

        public string PresetsPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "presets.ini"); }
        }

        public string EngineHostPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RackLinkEngineHost.exe"); }
        }

        public bool HasSettingsFile
        {
            get { return File.Exists(ConfigPath); }
        }

        /// <summary>
        /// Starts as the default preset until LoadPresets or SetActivePreset replaces it; it is
        /// always stored in sanitized form.
        /// </summary>
        public string ActivePresetId { get; private set; } = DefaultPresetId;

        /// <summary>
        /// Builds settings from config.ini, or from hard-coded defaults when that file is missing.
        /// Values absent from the file fall back key by key.
        /// </summary>
        public AppSettings LoadSettings()
        {
            // First run: auto discovery is on, a new client prefix is generated, and window size,
            // port and language use the same defaults as the per-key fallbacks below.
            if (!HasSettingsFile)
            {
                return new AppSettings(
                    GenerateClientPrefix(),
                    true,
                    "127.0.0.1",
                    28010,
                    RegistryService.IsLaunchWithWindowsEnabled(),
                    true,
                    1040,
                    720,
                    LocalizationService.DefaultLanguageCode);
            }

            // ReadIniValues stores each key both bare and as section.key, so these bare lookups
            // find keys from any section.
            Dictionary<string, string> values = ReadIniValues(ConfigPath);
            string serverIp = GetValueOrDefault(values, "server_ip", "auto");
            // A missing server_ip defaults to "auto", which turns on discovery, and the stored
            // address is then ignored in favour of 127.0.0.1.
            bool autoDiscovery = serverIp.Equals("auto", StringComparison.OrdinalIgnoreCase);
            string languageCode = LocalizationService.NormalizeLanguageCode(GetValueOrDefault(values, "language", LocalizationService.DefaultLanguageCode));
            // GetValueOrDefault only falls back when the key is absent; a "language=" line with no
            // value gives an empty string, and that case is caught here.
            if (languageCode.Length == 0)
            {
                languageCode = LocalizationService.DefaultLanguageCode;
            }

            return new AppSettings(
                ParseInt(GetValueOrDefault(values, "client_prefix", GenerateClientPrefix().ToString(CultureInfo.InvariantCulture)), GenerateClientPrefix()),
                autoDiscovery,
                autoDiscovery ? "127.0.0.1" : serverIp,
                ParseInt(GetValueOrDefault(values, "server_port", "28010"), 28010),
                RegistryService.IsLaunchWithWindowsEnabled(),
                ParseBool(GetValueOrDefault(values, "start_minimized_to_tray", "1"), true),
                ParseInt(GetValueOrDefault(values, "window_width", "1040"), 1040),
                ParseInt(GetValueOrDefault(values, "window_height", "720"), 720),
                languageCode);
        }

        /// <summary>
        /// Writes config.ini from scratch, so any keys or comments in the file that are not listed
        /// here are lost.
        /// </summary>
        public void SaveSettings(AppSettings settings)
        {
            // The launch-at-login flag goes to the registry before the file write; if the write
            // then throws, the registry change stays.
            RegistryService.SetLaunchWithWindows(settings.LaunchWithWindows);

            string[] lines = new[]
            {
                "; RackLink Control Panel configuration",
                "",
                "[client]",
                "client_prefix=" + settings.ClientPrefix.ToString(),
                "",
                "[network]",
                "server_ip=" + (settings.AutoDiscovery ? "auto" : settings.ServerAddress),
                "server_port=" + settings.ServerPort.ToString(),
                "",
                "[ui]",
                "language=" + settings.LanguageCode,
                "start_minimized_to_tray=" + FormatBool(settings.StartMinimizedToTray),
                "window_width=" + settings.WindowWidth.ToString(),
                "window_height=" + settings.WindowHeight.ToString()
            };

            File.WriteAllLines(ConfigPath, lines, Utf8NoBom);
        }

        /// <summary>
        /// Merges preset names from presets.ini with preset folders found on disk, settles on a
        /// valid active preset, and rewrites presets.ini. Returns the list with the default preset
        /// first, then ordered by friendly name.
        /// </summary>
        public List<PresetProfile> LoadPresets()
        {
            var presets = new List<PresetProfile>();
            string activePresetId = DefaultPresetId;

            // With no presets.ini, the list starts empty and is built only from the default entry
            // and the existing folders.
            if (File.Exists(PresetsPath))
            {
                Dictionary<string, Dictionary<string, string>> sections = ReadIniSections(PresetsPath);
                Dictionary<string, string> ui;
                if (sections.TryGetValue("ui", out ui))
                {
                    // The active id is sanitized the same way as folder names, so "My Set" in the
                    // file matches the folder "my-set".
                    activePresetId = SanitizePresetId(GetValueOrDefault(ui, "active_preset", DefaultPresetId));
                }

                foreach (KeyValuePair<string, Dictionary<string, string>> entry in sections)
                {
                    if (!entry.Key.StartsWith("preset.", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A header such as "[preset.Live Set]" gives the id "live-set"; an id that is
                    // empty after sanitizing, or a case-insensitive duplicate, is dropped and the
                    // first occurrence wins.
                    string presetId = SanitizePresetId(entry.Key.Substring("preset.".Length));
                    if (presetId.Length == 0 || presets.Any(p => p.PresetId.Equals(presetId, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    string name = GetValueOrDefault(entry.Value, "name", presetId).Trim();
                    presets.Add(new PresetProfile
                    {
                        PresetId = presetId,
                        FriendlyName = string.IsNullOrWhiteSpace(name) ? presetId : name
                    });
                }
            }

            // The default preset is guaranteed to exist even if presets.ini never listed it.
            if (!presets.Any(p => p.PresetId.Equals(DefaultPresetId, StringComparison.OrdinalIgnoreCase)))
            {
                presets.Insert(0, new PresetProfile { PresetId = DefaultPresetId, FriendlyName = DefaultPresetName });
            }

            // Subfolders that presets.ini does not mention are picked up as presets, with the
            // folder-derived id used as their display name.
            if (Directory.Exists(ConfigRootDir))
            {
                foreach (string directory in Directory.GetDirectories(ConfigRootDir).OrderBy(Path.GetFileName))
                {
                    string presetId = SanitizePresetId(Path.GetFileName(directory));
                    if (presetId.Length == 0 || presets.Any(p => p.PresetId.Equals(presetId, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    presets.Add(new PresetProfile
                    {
                        PresetId = presetId,
                        FriendlyName = presetId
                    });
                }
            }

            // An active id that names no known preset falls back to the default instead of
            // pointing at a folder that does not exist.
            if (!presets.Any(p => p.PresetId.Equals(activePresetId, StringComparison.OrdinalIgnoreCase)))
            {
                activePresetId = DefaultPresetId;
            }

            // Creates the default folder and rewrites presets.ini on every load, which drops
            // duplicate and unsanitized entries from the file.
            ActivePresetId = activePresetId;
            Directory.CreateDirectory(GetPresetConfigDir(DefaultPresetId));
            SavePresets(presets, ActivePresetId);

            return presets
                .OrderBy(p => p.PresetId.Equals(DefaultPresetId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.FriendlyName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Switches the active preset, creates its folder, and saves the caller's list with the new
        /// active id. An id that sanitizes to nothing selects the default preset.
        /// </summary>
        public void SetActivePreset(string presetId, IList<PresetProfile> presets)
        {
            ActivePresetId = SanitizePresetId(presetId);
            if (ActivePresetId.Length == 0)
            {
                ActivePresetId = DefaultPresetId;
            }

            Directory.CreateDirectory(ClientConfigDir);
            SavePresets(presets, ActivePresetId);
        }

        /// <summary>
        /// Writes the given clients into a preset's folder, replacing any .ini files already there.
        /// It returns the preset but neither adds it to the list nor rewrites presets.ini.
        /// </summary>
        public PresetProfile SavePresetSnapshot(string friendlyName, IList<ClientProfile> clients, AppSettings settings, IList<PresetProfile> presets)
        {
            string normalizedName = friendlyName.Trim();
            if (normalizedName.Length == 0)
            {
                throw new InvalidOperationException("Enter preset name.");
            }

            // A name matching an existing preset, ignoring case, overwrites that preset's folder
            // and keeps its id; only the capitalization of its name is updated.
            PresetProfile preset = presets.FirstOrDefault(p => p.FriendlyName.Equals(normalizedName, StringComparison.OrdinalIgnoreCase));
            if (preset == null)
            {
                preset = new PresetProfile
                {
                    PresetId = AllocatePresetId(normalizedName, presets),
                    FriendlyName = normalizedName
                };
            }
            else
            {
                preset.FriendlyName = normalizedName;
            }

            // ActivePresetId is switched so that ClientConfigDir points at the target folder, then
            // restored in finally so the snapshot never changes which preset is active, even when
            // a file operation throws.
            string previousPresetId = ActivePresetId;
            ActivePresetId = preset.PresetId;
            try
            {
                Directory.CreateDirectory(ClientConfigDir);
                // Old client files are cleared first, so clients missing from the list do not
                // survive in the snapshot.
                foreach (string file in Directory.GetFiles(ClientConfigDir, "*.ini"))
                {
                    File.Delete(file);
                }

                foreach (ClientProfile client in clients)
                {
                    WriteClient(client, settings, ClientConfigDir);
                }
            }
            finally
            {
                ActivePresetId = previousPresetId;
            }

            return preset;
        }

        /// <summary>
        /// Reads client files named by an integer id, such as "3.ini", from the active preset's
        /// folder. A file is skipped when its driver is not among availableDevices or when its port
        /// map has no route.
        /// </summary>
        public List<ClientProfile> LoadClients(string[] availableDevices)
        {
            // For the default preset this may be the config root, when the default folder has no
            // .ini files yet.
            string clientConfigDir = ResolveClientConfigDirForLoad();
            if (!Directory.Exists(clientConfigDir))
            {
                return new List<ClientProfile>();
            }

            var loaded = new List<ClientProfile>();
            // Names are ordered as strings, so "10.ini" comes before "2.ini" and the MaxClients
            // cut-off follows that order.
            foreach (string file in Directory.GetFiles(clientConfigDir, "*.ini").OrderBy(Path.GetFileName))
            {
                // The count covers only accepted clients, so skipped files do not use up the
                // limit.
                if (loaded.Count == MaxClients)
                {
                    break;
                }

                int id;
                if (!int.TryParse(Path.GetFileNameWithoutExtension(file), out id))
                {
                    continue;
                }

                Dictionary<string, string> values = ReadIniValues(file);
                string deviceName = GetValueOrDefault(values, "driver_name", "");
                // A file with no driver_name yields "", which matches only if the device list
                // contains an empty name.
                if (!availableDevices.Contains(deviceName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                var map = new PortMap
                {
                    InputRack = ParseList(GetValueOrDefault(values, "driver_inputs", "")),
                    OutputRack = ParseList(GetValueOrDefault(values, "driver_outputs", "")),
                    InputHardware = ParseList(GetValueOrDefault(values, "input_map", "")),
                    OutputHardware = ParseList(GetValueOrDefault(values, "output_map", ""))
                };

                // ParseList throws on a non-numeric entry, so one malformed map value stops the
                // whole load.
                if (!map.HasAnyRoute)
                {
                    continue;
                }

                loaded.Add(new ClientProfile
                {
                    ClientId = id,
                    DeviceName = deviceName,
                    PortMap = map,
                    LatencyMode = ParseLatencyMode(GetValueOrDefault(values, "latency_mode", "custom")),
                    ClientLatencyBlocks = ParseInt(GetValueOrDefault(values, "client_latency_blocks", "6"), 6)
                });
            }

            return loaded;
        }

        /// <summary>
        /// Saves into the active preset's folder; for the default preset, files in the config root
        /// are moved into the default folder first.
        /// </summary>
        public void SaveClient(ClientProfile profile, AppSettings settings)
        {
            EnsurePresetDirForWrite();
            WriteClient(profile, settings, ClientConfigDir);
        }

        /// <summary>
        /// Uses the same move step as SaveClient before deleting, so the default preset's files are
        /// gathered into its folder before one is removed.
        /// </summary>
        public void DeleteClient(ClientProfile profile)
        {
            EnsurePresetDirForWrite();
            string path = Path.Combine(ClientConfigDir, profile.ConfigFileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Server address, port and auto-discovery come from the shared settings, so saving any
        /// client rewrites those values into its file. File.WriteAllText replaces an existing file
        /// with the same ConfigFileName.
        /// </summary>
        private static void WriteClient(ClientProfile profile, AppSettings settings, string clientConfigDir)
        {
            string content = ClientTemplate
                .Replace("@IP@", settings.AutoDiscovery ? "auto" : settings.ServerAddress)
                .Replace("@PORT@", settings.ServerPort.ToString(CultureInfo.InvariantCulture))
                .Replace("@ID@", profile.ClientId.ToString(CultureInfo.InvariantCulture))
                .Replace("@DEVICE@", profile.DeviceName)
                .Replace("@RACKINPUT@", Join(profile.PortMap.InputRack))
                .Replace("@RACKOUTPUT@", Join(profile.PortMap.OutputRack))
                .Replace("@INPUT@", Join(profile.PortMap.InputHardware))
                .Replace("@OUTPUT@", Join(profile.PortMap.OutputHardware))
                .Replace("@LATENCYMODE@", FormatLatencyMode(profile.LatencyMode))
                .Replace("@CLIENTLATENCYBLOCKS@", profile.ClientLatencyBlocks.ToString(CultureInfo.InvariantCulture));

            Directory.CreateDirectory(clientConfigDir);
            File.WriteAllText(Path.Combine(clientConfigDir, profile.ConfigFileName), content, Utf8NoBom);
        }

        /// <summary>
        /// Rewrites presets.ini from the given list. Ids are deduplicated ignoring case, keeping
        /// the first, and ids that sanitize to empty are dropped.
        /// </summary>
        private void SavePresets(IList<PresetProfile> presets, string activePresetId)
        {
            var lines = new List<string>
            {
                "; RackLink Control Panel presets",
                "",
                "[ui]",
                "active_preset=" + SanitizePresetId(activePresetId)
            };

            // Same order as LoadPresets returns: the default preset first, then by friendly name.
            foreach (PresetProfile preset in presets
                .GroupBy(p => p.PresetId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(p => p.PresetId.Equals(DefaultPresetId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.FriendlyName, StringComparer.OrdinalIgnoreCase))
            {
                string presetId = SanitizePresetId(preset.PresetId);
                if (presetId.Length == 0)
                {
                    continue;
                }

                lines.Add("");
                lines.Add("[preset." + presetId + "]");
                lines.Add("name=" + preset.FriendlyName.Trim());
            }

            File.WriteAllLines(PresetsPath, lines, Utf8NoBom);
        }

        /// <summary>
        /// Chooses the folder to read clients from. A non-default preset always uses its own
        /// folder, even when it is missing or empty.
        /// </summary>
        private string ResolveClientConfigDirForLoad()
        {
            string presetConfigDir = ClientConfigDir;
            if (!ActivePresetId.Equals(DefaultPresetId, StringComparison.OrdinalIgnoreCase))
            {
                return presetConfigDir;
            }

            // If the default folder holds any .ini file it is used; otherwise reading falls back
            // to files placed directly in the config root.
            if (Directory.Exists(presetConfigDir) && Directory.GetFiles(presetConfigDir, "*.ini").Length > 0)
            {
                return presetConfigDir;
            }

            return ConfigRootDir;
        }

        /// <summary>
        /// Creates the active folder. For the default preset, if that folder has no .ini files, it
        /// moves the config root's .ini files into it, so later reads find them there.
        /// </summary>
        private void EnsurePresetDirForWrite()
        {
            Directory.CreateDirectory(ClientConfigDir);
            if (!ActivePresetId.Equals(DefaultPresetId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The move runs only while the default folder is still empty, so it happens once; a
            // root file whose name already exists in the destination stays in place.
            if (Directory.GetFiles(ClientConfigDir, "*.ini").Length > 0 || !Directory.Exists(ConfigRootDir))
            {
                return;
            }

            foreach (string sourceFile in Directory.GetFiles(ConfigRootDir, "*.ini"))
            {
                string destinationFile = Path.Combine(ClientConfigDir, Path.GetFileName(sourceFile));
                if (!File.Exists(destinationFile))
                {
                    File.Move(sourceFile, destinationFile);
                }
            }
        }

        /// <summary>
        /// An id that sanitizes to "" makes Path.Combine return the config root itself.
        /// </summary>
        private string GetPresetConfigDir(string presetId)
        {
            return Path.Combine(ConfigRootDir, SanitizePresetId(presetId));
        }

        /// <summary>
        /// Derives a unique id from a display name. "Live Set" gives "live-set"; if that is taken
        /// it tries "live-set-2", "live-set-3" and so on. A name with no ASCII letters or digits
        /// starts from "preset".
        /// </summary>
        private static string AllocatePresetId(string friendlyName, IList<PresetProfile> presets)
        {
            string baseId = SanitizePresetId(friendlyName);
            if (baseId.Length == 0)
            {
                baseId = "preset";
            }

            var existing = new HashSet<string>(presets.Select(p => p.PresetId), StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseId))
            {
                return baseId;
            }

            // Tries suffixes 2 through 999; if all are taken it throws rather than reusing an id.
            for (int index = 2; index < 1000; index++)
            {
                string candidate = baseId + "-" + index.ToString();
                if (!existing.Contains(candidate))
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException("Failed to allocate preset id.");
        }

        /// <summary>
        /// Lower-cases the text and keeps only ASCII letters and digits, turning each run of other
        /// characters into one dash. Example: " My Preset! " becomes "my preset!" after trim and
        /// lower-case, then "my-preset-", and the final trim gives "my-preset". Accented letters
        /// count as separators.
        /// </summary>
        private static string SanitizePresetId(string value)
        {
            var builder = new StringBuilder();
            bool previousDash = false;
            string normalized = value.Trim().ToLowerInvariant();

            foreach (char ch in normalized)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    builder.Append(ch);
                    previousDash = false;
                    continue;
                }

                // The builder.Length check stops a leading dash, and previousDash stops runs of
                // dashes.
                if (!previousDash && builder.Length > 0)
                {
                    builder.Append('-');
                    previousDash = true;
                }
            }

            // Only a trailing dash can remain, and this trim removes it.
            return builder.ToString().Trim('-');
        }

        /// <summary>
        /// Flat INI reader used for config.ini and client files. Lines starting with ';' are
        /// comments, and lines without a key before '=' are ignored.
        /// </summary>
        private static Dictionary<string, string> ReadIniValues(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string currentSection = "";

            foreach (string rawLine in File.ReadAllLines(path, Utf8NoBom))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                // A bare key appearing in two sections keeps the value from the later one; the
                // qualified section.key entry keeps both values apart.
                values[key] = value;

                // Keys that appear before any section header are stored only under their bare
                // name.
                if (currentSection.Length > 0)
                {
                    values[currentSection + "." + key] = value;
                }
            }

            return values;
        }

        /// <summary>
        /// Section-aware reader used for presets.ini. Every header creates a section, even if it
        /// has no keys, and a repeated header merges into the existing section.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadIniSections(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            string currentSection = "";

            foreach (string rawLine in File.ReadAllLines(path, Utf8NoBom))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.ContainsKey(currentSection))
                    {
                        sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    continue;
                }

                int separator = line.IndexOf('=');
                // Keys outside any section are dropped here, unlike in ReadIniValues.
                if (separator <= 0 || currentSection.Length == 0)
                {
                    continue;
                }

                sections[currentSection][line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }

            return sections;
        }

        /// <summary>
        /// Inverse of Join: "1, 2,,3" gives [1, 2, 3], because empty entries are removed and spaces
        /// trimmed. A blank string gives an empty array.
        /// </summary>
        public static int[] ParseList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<int>();
            }

            // int.Parse throws FormatException on any non-numeric item; there is no fallback here.
            return value
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => int.Parse(item.Trim(), CultureInfo.InvariantCulture))
                .ToArray();
        }

        /// <summary>
        /// Invariant-culture parse; a value that is not an integer, or that is out of range,
        /// returns the fallback.
        /// </summary>
        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Accepts "1" and "0", the form FormatBool writes, as well as "true" and "false" in any
        /// case; anything else gives the fallback.
        /// </summary>
        private static bool ParseBool(string value, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            string normalized = value.Trim();
            if (normalized == "1")
            {
                return true;
            }
            if (normalized == "0")
            {
                return false;
            }

            bool parsed;
            return bool.TryParse(normalized, out parsed) ? parsed : fallback;
        }

        private static string FormatBool(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// Case-insensitive reverse of FormatLatencyMode; unknown, blank or "custom" text all map
        /// to Custom.
        /// </summary>
        private static LatencyMode ParseLatencyMode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return LatencyMode.Custom;
            }

            switch (value.Trim().ToLowerInvariant())
            {
                case "low":
                    return LatencyMode.Low;
                case "stable":
                    return LatencyMode.Stable;
                case "safe":
                    return LatencyMode.Safe;
                default:
                    return LatencyMode.Custom;
            }
        }

        private static string FormatLatencyMode(LatencyMode mode)
        {
            switch (mode)
            {
                case LatencyMode.Low:
                    return "low";
                case LatencyMode.Stable:
                    return "stable";
                case LatencyMode.Safe:
                    return "safe";
                default:
                    return "custom";
            }
        }

        /// <summary>
        /// Reads the local clock as month, day, hour and minute digits and parses them as one
        /// integer, so the leading zero of a single-digit month drops out. Clients started within
        /// the same minute get the same value.
        /// </summary>
        public static int GenerateClientPrefix()
        {
            return int.Parse(DateTime.Now.ToString("MMddHHmm", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces "1,2,3" with no spaces, which ParseList reads back.
        /// </summary>
        private static string Join(IEnumerable<int> values)
        {
            return string.Join(",", values.Select(value => value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The fallback applies only when the key is absent; a key present with an empty value
        /// returns "".
        /// </summary>
        private static string GetValueOrDefault(IDictionary<string, string> values, string key, string fallback)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : fallback;
        }
    }
}
