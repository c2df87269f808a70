/*
 * Launches, tracks and stops engine host processes, one per client id. Clients started here are
 * held as Process objects. Clients found already running are recorded only by id, with no handle
 * to wait on or kill. Stopping sends EngineCommandClient's STOP first and, for owned processes,
 * falls back to a kill. ReapExited and MarkStopped return the profile's display fields to a
 * stopped state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RackLinkControlPanel.Models;

namespace RackLinkControlPanel.Services
{
    internal sealed class EngineHostService : IDisposable
    {
        private readonly ConfigStore configStore;
        /// <summary>
        /// Processes this service started, keyed by client id; an entry is removed once its process
        /// is stopped or found to have exited.
        /// </summary>
        private readonly Dictionary<int, Process> processes = new Dictionary<int, Process>();
        /// <summary>
        /// Client ids running outside this service and reachable only through the pipe; Start
        /// removes an id from here when it takes over.
        /// </summary>
        private readonly HashSet<int> attachedClients = new HashSet<int>();

        public EngineHostService(ConfigStore configStore)
        {
            this.configStore = configStore;
        }

        public bool IsRunning(int clientId)
        {
            Process process;
            // Reads as (owned and not exited) or attached, so an attached client counts as running
            // until StopAsync removes it.
            return processes.TryGetValue(clientId, out process) && !process.HasExited ||
                attachedClients.Contains(clientId);
        }

        public void Start(ClientProfile profile)
        {
            Process existing;
            if (processes.TryGetValue(profile.ClientId, out existing))
            {
                // A live process makes Start a no-op; an exited one is disposed so a fresh host
                // can take its slot.
                if (!existing.HasExited) return;
                existing.Dispose();
                processes.Remove(profile.ClientId);
            }

            string configPath = Path.Combine(configStore.ClientConfigDir, profile.ConfigFileName);
            // Example: client 2 under parent process 4120 gets --config "<config path>"
            // --client-id 2 --parent-pid 4120, with the path quoted so spaces survive.
            var startInfo = new ProcessStartInfo
            {
                FileName = configStore.EngineHostPath,
                Arguments = "--config \"" + configPath + "\" --client-id " + profile.ClientId +
                    " --parent-pid " + Process.GetCurrentProcess().Id,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process process = Process.Start(startInfo);
            if (process == null) throw new InvalidOperationException("Engine host did not start.");
            // Setting the priority throws InvalidOperationException if the host has already
            // exited. That case is ignored, and the process is still stored for ReapExited to
            // clean up.
            try { process.PriorityClass = ProcessPriorityClass.High; } catch (InvalidOperationException) { }
            processes.Add(profile.ClientId, process);
            attachedClients.Remove(profile.ClientId);
        }

        public void TrackExisting(ClientProfile profile)
        {
            // An owned process takes precedence, so a client is never both owned and attached.
            if (processes.ContainsKey(profile.ClientId)) return;
            attachedClients.Add(profile.ClientId);
            profile.IsRunning = true;
        }

        public async Task StopAsync(ClientProfile profile, CancellationToken cancellationToken)
        {
            Process process;
            if (!processes.TryGetValue(profile.ClientId, out process))
            {
                if (attachedClients.Contains(profile.ClientId))
                {
                    // The id is dropped only after STOP returns. If the command throws, the client
                    // stays attached and the exception reaches the caller.
                    await EngineCommandClient.StopAsync(profile.ClientId, cancellationToken);
                    attachedClients.Remove(profile.ClientId);
                }
                return;
            }

            if (!process.HasExited)
            {
                try
                {
                    await EngineCommandClient.StopAsync(profile.ClientId, cancellationToken);
                    await WaitForExitAsync(process, cancellationToken);
                }
                catch
                {
                    // Any failure on the graceful path ends in a forced kill, including STOP
                    // timing out or the wait being cancelled. If the kill itself times out, the
                    // exception escapes and the dictionary entry remains.
                    KillProcess(process);
                }
            }
            // The profile's display fields are not changed here; MarkStopped does that.
            process.Dispose();
            processes.Remove(profile.ClientId);
        }

        public void ReapExited(ClientProfile profile)
        {
            Process process;
            if (!processes.TryGetValue(profile.ClientId, out process) || !process.HasExited)
                return;
            process.Dispose();
            processes.Remove(profile.ClientId);
            MarkStopped(profile);
        }

        public static void MarkStopped(ClientProfile profile)
        {
            var localization = LocalizationService.Current;
            profile.IsRunning = false;
            profile.StatusText = localization.Text("status.stopped");
            profile.HealthText = localization.Text("status.engine_stopped");
            profile.StatusGlyph = "\uE7C3";
            profile.ClearChannelLevels();
        }

        private static Task WaitForExitAsync(Process process, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                while (!process.HasExited)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Waiting in 100 ms slices lets cancellation be seen between waits rather than
                    // after one long block.
                    process.WaitForExit(100);
                }
            }, cancellationToken);
        }

        private static void KillProcess(Process process)
        {
            if (process.HasExited) return;
            process.Kill();
            // Allows 2000 ms for the killed process to finish exiting.
            if (!process.WaitForExit(2000))
                throw new InvalidOperationException(
                    "Engine host did not exit after forced termination.");
        }

        public void Dispose()
        {
            // Only the Process handles are released; the host processes themselves keep running.
            foreach (Process process in processes.Values) process.Dispose();
            processes.Clear();
        }
    }
}
