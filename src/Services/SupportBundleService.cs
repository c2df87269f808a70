using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using RackLinkControlPanel.Models;

namespace RackLinkControlPanel.Services
{
    internal sealed class SupportBundleService
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private readonly ConfigStore configStore;

        public SupportBundleService(ConfigStore configStore)
        {
            this.configStore = configStore;
        }

        public string SupportDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "support"); }
        }

        // Writes support/support_<id>_<time>.zip and returns its full path.
        public string Create(ClientProfile profile, EnginePipeResponse liveState)
        {
            Directory.CreateDirectory(SupportDir);
            string path = Path.Combine(
                SupportDir,
                "support_" + profile.ClientId.ToString(CultureInfo.InvariantCulture) + "_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".zip");

            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                AddFile(archive, Path.Combine(configStore.ClientConfigDir, profile.ConfigFileName));
                AddFile(archive, configStore.ConfigPath);
                AddText(archive, "telemetry.csv", profile.BuildTelemetryCsv());
                AddText(archive, "diagnostics.txt", BuildReport(profile, liveState));
            }

            return path;
        }

        private static string BuildReport(ClientProfile profile, EnginePipeResponse liveState)
        {
            var report = new StringBuilder();
            report.AppendLine("RackLink Control Panel support bundle");
            report.AppendLine("Created: " + DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            report.AppendLine("Client id: " + profile.ClientId.ToString(CultureInfo.InvariantCulture));
            report.AppendLine("Device: " + profile.DeviceName);
            report.AppendLine("Status: " + profile.StatusText);
            report.AppendLine("Health: " + profile.HealthText);
            report.AppendLine("Latency: " + profile.LatencyMode + ", " + profile.ClientLatencyBlocks.ToString(CultureInfo.InvariantCulture) + " blocks");
            report.AppendLine("Routes: " + profile.RouteSummary);
            report.AppendLine();
            report.AppendLine("Diagnostic events:");
            foreach (DiagnosticEvent item in profile.DiagnosticEvents)
            {
                report.AppendLine(item.Time.ToString("o", CultureInfo.InvariantCulture) + " [" + item.Severity + "] " + item.Title + ": " + item.Detail);
            }

            report.AppendLine();
            report.AppendLine("Live engine state:");
            report.AppendLine(liveState == null ? "not running" : new JavaScriptSerializer().Serialize(liveState));
            return report.ToString();
        }

        private static void AddFile(ZipArchive archive, string path)
        {
            if (File.Exists(path))
            {
                AddText(archive, Path.GetFileName(path), File.ReadAllText(path, Utf8NoBom));
            }
        }

        private static void AddText(ZipArchive archive, string name, string text)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), Utf8NoBom))
            {
                writer.Write(text);
            }
        }
    }
}
