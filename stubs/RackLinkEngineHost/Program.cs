// STAND-IN for RackLinkEngineHost.exe, the RackLink audio engine, which is not this project's.
// It only answers as the control panel expects: it serves the pipe RackLinkEngineHost_<id>
// (GET_STATE, STOP), publishes Local\RackLinkEngineStats_<id>_v6, and exits with its parent.
// It plays no audio, opens no ASIO driver and sends nothing over the network: every device it
// runs reports Running at a fixed 48000 Hz / 128 frames with silent levels.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RackLinkEngineHost
{
    internal static class Program
    {
        private const int AbiVersion = 5;
        private const int StatusRunning = 4;
        private const int SampleRate = 48000;
        private const int BlockFrames = 128;
        private const int StatsSize = 288; // the size of the engine's stats struct, version 6

        private static int Main(string[] args)
        {
            string configPath = Argument(args, "--config");
            int clientId = int.Parse(Argument(args, "--client-id"));
            int parentPid = int.Parse(Argument(args, "--parent-pid"));

            Dictionary<string, string> config = ReadConfig(configPath);
            int[] rackInputs = ParseList(config, "driver_inputs");
            int[] rackOutputs = ParseList(config, "driver_outputs");

            using (MemoryMappedFile stats = PublishStats(clientId))
            using (new Timer(_ => ExitWhenParentIsGone(parentPid), null, 1000, 1000))
            {
                ServeCommands(clientId, rackInputs, rackOutputs);
                GC.KeepAlive(stats);
            }

            return 0;
        }

        private static string Argument(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            if (index < 0 || index + 1 >= args.Length) throw new ArgumentException("Missing " + name + ".");
            return args[index + 1];
        }

        // key=value lines of the client .ini that the panel writes; sections and ';' comments are skipped.
        private static Dictionary<string, string> ReadConfig(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int separator = line.IndexOf('=');
                if (line.StartsWith(";") || separator <= 0) continue;
                values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return values;
        }

        private static int[] ParseList(Dictionary<string, string> config, string key)
        {
            string value;
            if (!config.TryGetValue(key, out value)) return new int[0];
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(item => int.Parse(item.Trim())).ToArray();
        }

        private static MemoryMappedFile PublishStats(int clientId)
        {
            MemoryMappedFile file = MemoryMappedFile.CreateNew("Local\\RackLinkEngineStats_" + clientId + "_v6", StatsSize);
            using (MemoryMappedViewAccessor view = file.CreateViewAccessor())
            {
                view.Write(0, 0x474E4552u); // signature
                view.Write(4, 6u);          // version
                view.Write(8, StatusRunning);
                view.Write(16, clientId);
                view.Write(20, SampleRate);
                view.Write(24, BlockFrames);
            }
            return file;
        }

        private static void ExitWhenParentIsGone(int parentPid)
        {
            try
            {
                if (!Process.GetProcessById(parentPid).HasExited) return;
            }
            catch (ArgumentException)
            {
            }
            Environment.Exit(0);
        }

        // One connection at a time: one command line in, one JSON line out, until STOP. The next
        // instance of the pipe is made before the answered one closes, so that a command sent
        // right after another finds the pipe listening.
        private static void ServeCommands(int clientId, int[] rackInputs, int[] rackOutputs)
        {
            var json = new JavaScriptSerializer();
            NamedPipeServerStream pipe = NewPipe(clientId);
            while (pipe != null)
            {
                pipe.WaitForConnection();
                string command = new StreamReader(pipe, Encoding.ASCII, false, 256, true).ReadLine();
                object reply;
                if (command == "GET_STATE") reply = State(rackInputs, rackOutputs);
                else if (command == "STOP") reply = new Dictionary<string, object> { { "ok", true } };
                else reply = new Dictionary<string, object> { { "ok", false }, { "error", "Unknown command: " + command } };

                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(reply) + "\n");
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                NamedPipeServerStream next = command == "STOP" ? null : NewPipe(clientId);
                WaitForClientToClose(pipe);
                pipe.Dispose();
                pipe = next;
            }
        }

        private static NamedPipeServerStream NewPipe(int clientId)
        {
            return new NamedPipeServerStream("RackLinkEngineHost_" + clientId, PipeDirection.InOut, 2);
        }

        private static Dictionary<string, object> State(int[] rackInputs, int[] rackOutputs)
        {
            return new Dictionary<string, object>
            {
                { "ok", true }, { "abiVersion", AbiVersion }, { "status", StatusRunning },
                { "health", 0 }, { "healthReason", 0 }, { "lastErrorCode", 0 },
                { "sampleRate", SampleRate }, { "blockFrames", BlockFrames },
                { "actualSampleRate", SampleRate }, { "actualBlockFrames", BlockFrames },
                { "recoveryEvents", new object[0] },
                { "inputLevels", Levels(rackInputs) }, { "outputLevels", Levels(rackOutputs) }
            };
        }

        private static object[] Levels(int[] rackChannels)
        {
            return rackChannels
                .Select(channel => (object)new Dictionary<string, object> { { "driverChannel", channel }, { "peakMilli", 0 } })
                .ToArray();
        }

        // The reply stays readable until the panel has read it and closed its end.
        private static void WaitForClientToClose(Stream pipe)
        {
            var buffer = new byte[256];
            try
            {
                while (pipe.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
