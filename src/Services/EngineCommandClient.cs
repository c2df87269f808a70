/*
 * Talks to a running engine host over a named pipe per client, using a one-line text protocol:
 * each call opens a fresh connection, writes an ASCII command ending in a newline and reads one
 * reply line. GetStateAsync sends GET_STATE, retries once, and turns the JSON reply into an
 * EnginePipeResponse through ParseState and the Get helpers. StopAsync sends STOP and discards the
 * reply. A static semaphore per client, shared by both paths, makes commands to one client run one
 * at a time while different clients proceed in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RackLinkControlPanel.Models;

namespace RackLinkControlPanel.Services
{
    internal static class EngineCommandClient
    {
        /// <summary>
        /// One SemaphoreSlim per client id, created on first use and kept for the life of the
        /// process; under a race GetOrAdd may build an extra semaphore, but only the stored one is
        /// returned and used.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> ClientLocks = new ConcurrentDictionary<int, SemaphoreSlim>();
        /// <summary>
        /// DeserializeObject yields dictionaries for JSON objects and object[] for JSON arrays,
        /// which is what ParseState and the array helpers cast to.
        /// </summary>
        private static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();

        public static async Task<EnginePipeResponse> GetStateAsync(int clientId, CancellationToken cancellationToken)
        {
            Exception lastError = null;
            // Two attempts with a 150 ms pause between them. Any failure on the first attempt
            // triggers one retry: connect timeout, busy lock, empty reply, bad JSON, a number that
            // does not fit, or a wrong ABI version. The second failure is rethrown.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    // GET_STATE gets 1000 ms to connect, and 1500 ms each for the lock wait and
                    // the reply.
                    string line = await SendCommandAsync(clientId, "GET_STATE", 1000, 1500, cancellationToken);
                    if (string.IsNullOrWhiteSpace(line)) throw new InvalidOperationException("Engine returned an empty response.");
                    EnginePipeResponse state = ParseState(line);
                    // Only ABI version 5 is accepted; a reply that parses but reports another
                    // version counts as a failed attempt like any other.
                    if (state.AbiVersion != 5) throw new InvalidOperationException("Unsupported Engine ABI version: " + state.AbiVersion + ".");
                    return state;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // The delay honours the token, so cancelling during the pause ends the loop
                    // with OperationCanceledException instead of the stored error.
                    if (attempt < 2) await Task.Delay(150, cancellationToken);
                }
            }

            throw lastError ?? new InvalidOperationException("Engine returned an empty response.");
        }

        private static EnginePipeResponse ParseState(string line)
        {
            // A reply that is valid JSON but not an object, such as an array or a bare number,
            // fails this cast and is rejected.
            var values = JsonSerializer.DeserializeObject(line) as System.Collections.Generic.IDictionary<string, object>;
            if (values == null) throw new InvalidOperationException("Engine returned an invalid response.");
            // Missing or null fields become 0, null or false through the helpers, so a partial
            // reply still yields a response. Only a present value that cannot be converted makes
            // the parse throw.
            return new EnginePipeResponse
            {
                Ok = GetBool(values, "ok"),
                Error = GetString(values, "error"),
                AbiVersion = GetUInt(values, "abiVersion"),
                Status = GetUInt(values, "status"),
                Health = GetUInt(values, "health"),
                HealthReason = GetUInt(values, "healthReason"),
                LastErrorCode = GetUInt(values, "lastErrorCode"),
                SampleRate = GetUInt(values, "sampleRate"),
                BlockFrames = GetUInt(values, "blockFrames"),
                ActualSampleRate = GetUInt(values, "actualSampleRate"),
                ActualBlockFrames = GetUInt(values, "actualBlockFrames"),
                RecoveryEventCount = GetUInt(values, "recoveryEventCount"),
                RecoveryEventCapacity = GetUInt(values, "recoveryEventCapacity"),
                LastErrorKey = GetString(values, "lastErrorKey"),
                HealthMessageKey = GetString(values, "healthMessageKey"),
                RecoveryEvents = GetRecoveryEvents(values, "recoveryEvents"),
                InputLevels = GetLevels(values, "inputLevels"),
                OutputLevels = GetLevels(values, "outputLevels")
            };
        }

        private static EngineRecoveryEvent[] GetRecoveryEvents(System.Collections.Generic.IDictionary<string, object> values, string name)
        {
            object value;
            // A missing key or a non-array value gives null, not an empty array. Entries that are
            // not JSON objects are skipped, so the result can be shorter than the JSON array.
            if (!values.TryGetValue(name, out value)) return null;
            object[] array = value as object[];
            if (array == null) return null;
            var events = new System.Collections.Generic.List<EngineRecoveryEvent>();
            foreach (object item in array)
            {
                var child = item as System.Collections.Generic.IDictionary<string, object>;
                if (child == null) continue;
                events.Add(new EngineRecoveryEvent
                {
                    Sequence = GetULong(child, "sequence"),
                    TickMs = GetULong(child, "tickMs"),
                    Type = GetUInt(child, "type"),
                    Reason = GetUInt(child, "reason"),
                    TypeName = GetString(child, "typeName"),
                    ReasonName = GetString(child, "reasonName"),
                    Attempt = GetUInt(child, "attempt"),
                    MaxAttempts = GetUInt(child, "maxAttempts"),
                    ErrorCode = GetUInt(child, "errorCode"),
                    MessageKey = GetString(child, "messageKey")
                });
            }
            return events.ToArray();
        }

        private static EngineChannelLevel[] GetLevels(System.Collections.Generic.IDictionary<string, object> values, string name)
        {
            object value;
            // Same null rule as GetRecoveryEvents. EngineStatusFormatter pushes levels to the
            // profile only when both the input and output arrays are non-null.
            if (!values.TryGetValue(name, out value)) return null;
            object[] array = value as object[];
            if (array == null) return null;
            var levels = new System.Collections.Generic.List<EngineChannelLevel>();
            foreach (object item in array)
            {
                var child = item as System.Collections.Generic.IDictionary<string, object>;
                if (child == null) continue;
                levels.Add(new EngineChannelLevel { DriverChannel = GetUInt(child, "driverChannel"), PeakMilli = GetUInt(child, "peakMilli") });
            }
            return levels.ToArray();
        }

        private static bool GetBool(System.Collections.Generic.IDictionary<string, object> values, string name)
        {
            object value;
            // True only for a real JSON boolean true; a missing key, null, the string "true" or a
            // number all read as false.
            return values.TryGetValue(name, out value) && value is bool && (bool)value;
        }

        private static uint GetUInt(System.Collections.Generic.IDictionary<string, object> values, string name)
        {
            object value;
            if (!values.TryGetValue(name, out value) || value == null) return 0;
            // Convert.ToUInt32 accepts the int, long or decimal the serializer produces, and also
            // numeric strings. Negative or oversized values throw OverflowException, which
            // GetStateAsync treats as a failed attempt.
            return Convert.ToUInt32(value);
        }

        private static ulong GetULong(System.Collections.Generic.IDictionary<string, object> values, string name)
        {
            object value;
            if (!values.TryGetValue(name, out value) || value == null) return 0;
            // Same conversion rules as GetUInt but 64-bit, used for the event sequence and tick
            // values.
            return Convert.ToUInt64(value);
        }

        private static string GetString(System.Collections.Generic.IDictionary<string, object> values, string name)
        {
            object value;
            if (!values.TryGetValue(name, out value) || value == null) return null;
            // Non-string values are turned into text with ToString, so a number under a text key
            // still arrives as its digits.
            return value.ToString();
        }

        public static Task StopAsync(int clientId, CancellationToken cancellationToken)
        {
            // STOP gets 5000 ms for connecting and 5000 ms each for the lock wait and the reply.
            // It is sent once, without the retry GET_STATE gets, and its reply text is discarded.
            return SendCommandAsync(clientId, "STOP", 5000, 5000, cancellationToken);
        }

        private static async Task<string> SendCommandAsync(
            int clientId,
            string command,
            int connectTimeoutMs,
            int responseTimeoutMs,
            CancellationToken cancellationToken)
        {
            // The lock wait reuses the reply timeout, so a command stuck behind another for that
            // long fails with TimeoutException before the pipe is touched.
            SemaphoreSlim clientLock = ClientLocks.GetOrAdd(clientId, _ => new SemaphoreSlim(1, 1));
            if (!await clientLock.WaitAsync(TimeSpan.FromMilliseconds(responseTimeoutMs), cancellationToken))
                throw new TimeoutException("Engine is busy.");
            try
            {
                // The pipe name is a fixed prefix plus the client id; for example, client 3
                // connects to RackLinkEngineHost_3 on the local machine.
                using (var pipe = new NamedPipeClientStream(
                           ".",
                           "RackLinkEngineHost_" + clientId,
                           PipeDirection.InOut,
                           PipeOptions.Asynchronous))
                {
                    using (var connectCts =
                               CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // Separate linked sources give the connect and the exchange their own
                        // deadlines while still honouring the caller's token. A hit deadline
                        // surfaces as OperationCanceledException.
                        connectCts.CancelAfter(connectTimeoutMs);
                        await pipe.ConnectAsync(connectCts.Token);
                    }

                    using (var responseCts =
                               CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        responseCts.CancelAfter(responseTimeoutMs);
                        // The trailing newline terminates the command, matching the line-based
                        // reply read below.
                        byte[] commandBytes = Encoding.ASCII.GetBytes(command + "\n");
                        await pipe.WriteAsync(
                            commandBytes,
                            0,
                            commandBytes.Length,
                            responseCts.Token);
                        await pipe.FlushAsync(responseCts.Token);
                        // The response deadline covers the write, the flush and the whole read.
                        // The pipe is disposed after one line, so every command costs a new
                        // connection.
                        return await ReadLineAsync(pipe, responseCts.Token);
                    }
                }
            }
            finally
            {
                // Released in finally so that a timeout or pipe error never leaves the client
                // locked.
                clientLock.Release();
            }
        }

        private static async Task<string> ReadLineAsync(
            Stream stream,
            CancellationToken cancellationToken)
        {
            // Reads until the first newline or the end of the stream. Bytes after the newline in
            // the same chunk are dropped. A stream that closes without a newline returns whatever
            // arrived, or an empty string if nothing did.
            var buffer = new byte[4096];
            using (var response = new MemoryStream())
            {
                while (true)
                {
                    int read = await stream.ReadAsync(
                        buffer,
                        0,
                        buffer.Length,
                        cancellationToken);
                    if (read == 0) break;
                    int newLine = Array.IndexOf(buffer, (byte)'\n', 0, read);
                    if (newLine >= 0)
                    {
                        response.Write(buffer, 0, newLine);
                        break;
                    }

                    response.Write(buffer, 0, read);
                }

                // Decoding runs once over all collected bytes, so a UTF-8 character split across
                // two reads still decodes correctly. A trailing carriage return from a CRLF ending
                // is removed.
                return Encoding.UTF8.GetString(response.ToArray()).TrimEnd('\r');
            }
        }
    }
}
