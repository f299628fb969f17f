using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Vybe
{
    // Discord Rich Presence over Discord's local IPC pipe.
    //
    //   frame = [int32 opcode][int32 length][JSON], little-endian, on a named pipe
    //   handshake     opcode 0, once per connection
    //   SET_ACTIVITY  opcode 1, whenever the status changes
    internal sealed class DiscordPresence
    {
        private const string ClientId = "YOUR_DISCORD_CLIENT_ID"; // Vybe's Discord application — its name shows under "Playing"
        private const string PrefKey = @"Software\Vybe";

        private readonly object gate = new object();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        private NamedPipeClientStream pipe;
        private Dictionary<string, object> wanted; // what we'd LIKE the status to be
        private string lastSent = "";              // what Discord has, so an identical retry is a no-op
        private DateTime lastSentAt = DateTime.MinValue;
        private Timer flushTimer, retryTimer;
        private bool flushPending;

        public bool Enabled
        {
            get
            {
                try
                {
                    // A missing key or value counts as enabled; only a stored 0 turns presence
                    // off, and a registry error also reads as on.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PrefKey))
                        return !(key?.GetValue("DiscordPresence") is int v) || v != 0;
                }
                catch (Exception) { return true; }
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PrefKey))
                        key.SetValue("DiscordPresence", value ? 1 : 0, RegistryValueKind.DWord);
                }
                catch (Exception) { }

                // Off really means off: clear the status. On means put back whatever's playing.
                ThreadPool.QueueUserWorkItem(_ => Flush(force: true));
            }
        }

        public void Show(Dictionary<string, object> activity)
        {
            lock (gate)
            {
                wanted = activity;
                // While a flush is queued, later calls only replace wanted; the timer sends
                // whichever activity is newest when it fires.
                if (flushPending) return;
                flushPending = true;

                // At most one SET_ACTIVITY every 4 s, so skipping through tracks
                // doesn't flood Discord with updates.
                int wait = Math.Max(0, (int)(4000 - (DateTime.UtcNow - lastSentAt).TotalMilliseconds));
                flushTimer?.Dispose();
                // The pending flag is cleared before Flush so a Show arriving during the send
                // schedules another flush.
                flushTimer = new Timer(_ => { lock (gate) flushPending = false; Flush(force: false); }, null, wait, Timeout.Infinite);
            }
        }

        private void Flush(bool force)
        {
            lock (gate)
            {
                object send = Enabled ? wanted : null; // null clears the status
                // The fingerprint wraps the payload in an object so a null activity still
                // serializes to a distinct, comparable string.
                string fingerprint = json.Serialize(new Dictionary<string, object> { ["a"] = send });
                // Forced flushes skip the duplicate check; toggling Enabled must reach Discord
                // even when the fingerprint already matches.
                if (!force && fingerprint == lastSent) return;

                if (pipe == null)
                {
                    // With no pipe and nothing to show, recording the clear as sent keeps later
                    // identical calls from connecting just to clear.
                    if (send == null) { lastSent = fingerprint; return; } // never run; nothing to clear
                    if (!Connect()) { StartRetry(); return; }             // Discord isn't running
                }

                Dictionary<string, object> cmd = new Dictionary<string, object>
                {
                    ["cmd"] = "SET_ACTIVITY",
                    ["nonce"] = Guid.NewGuid().ToString(),
                    ["args"] = new Dictionary<string, object> { ["pid"] = Process.GetCurrentProcess().Id, ["activity"] = send }
                };
                // A failed write usually means a stale pipe, so one reconnect and resend is tried
                // before falling back to the 20 s retry.
                if (!Send(1, cmd)) { Disconnect(); if (!Connect() || !Send(1, cmd)) { StartRetry(); return; } }

                lastSent = fingerprint;
                lastSentAt = DateTime.UtcNow;
            }
        }

        // Discord opened (or came back) after a track was already playing — advertise it.
        private void StartRetry()
        {
            // Only one retry timer runs; it stops itself once a pipe exists, nothing is wanted, or
            // presence is off.
            if (retryTimer != null) return;
            retryTimer = new Timer(_ =>
            {
                lock (gate)
                {
                    // The dispose happens under the lock so a concurrent StartRetry cannot see a
                    // half-torn-down timer.
                    if (pipe != null || wanted == null || !Enabled) { retryTimer?.Dispose(); retryTimer = null; return; }
                }
                Flush(force: true);
            }, null, 20000, 20000);
        }

        // ---- transport ----

        private bool Connect()
        {
            // Discord exposes discord-ipc-0 … -9, one per running instance. Take the first that answers.
            for (int i = 0; i < 10; i++)
            {
                NamedPipeClientStream p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                try { p.Connect(300); } catch (Exception) { p.Dispose(); continue; }
                // pipe is set before the handshake because Send writes only to the field, not to
                // p.
                pipe = p;

                if (Send(0, new Dictionary<string, object> { ["v"] = 1, ["client_id"] = ClientId })
                    && ReadFrame(p, out int op, out Dictionary<string, object> reply)
                    && op == 1 && reply.TryGetValue("evt", out object evt) && (evt as string) == "READY")
                {
                    StartReader(p);
                    return true;
                }
                Disconnect();
            }
            return false;
        }

        // Discord closes the pipe whenever it restarts or the user logs out, possibly
        // without the next write noticing until there's real data to push. A blocked
        // read tells us as soon as it's gone. PING gets a PONG so Discord doesn't time
        // us out either.
        private void StartReader(NamedPipeClientStream p)
        {
            new Thread(() =>
            {
                while (true)
                {
                    if (!ReadFrame(p, out int op, out Dictionary<string, object> body)) break;
                    // Opcode 3 is PING; the reply echoes the same body as opcode 4, PONG, under
                    // the lock so it cannot interleave with a SET_ACTIVITY frame.
                    if (op == 3) lock (gate) Send(4, body);
                }
                // Only the reader for the current pipe tears it down; a reader of an older,
                // replaced pipe exits without touching the new one.
                lock (gate) if (pipe == p) { Disconnect(); if (wanted != null) StartRetry(); }
            }) { IsBackground = true, Name = "discord-ipc" }.Start();
        }

        private void Disconnect()
        {
            try { pipe?.Dispose(); } catch (Exception) { }
            pipe = null;
            // Clearing the fingerprint makes the next Flush resend even an unchanged activity to
            // the new connection.
            lastSent = ""; // a fresh connection has to get a fresh SET_ACTIVITY
        }

        private bool Send(int op, object payload)
        {
            if (pipe == null) return false;
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(json.Serialize(payload));
                byte[] frame = new byte[8 + body.Length];
                BitConverter.GetBytes(op).CopyTo(frame, 0);        // little-endian, as .NET is
                BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
                body.CopyTo(frame, 8);
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
                return true;
            }
            catch (Exception) { return false; }
        }

        private bool ReadFrame(Stream s, out int op, out Dictionary<string, object> body)
        {
            op = 0;
            body = new Dictionary<string, object>();
            try
            {
                byte[] head = ReadExactly(s, 8);
                if (head == null) return false;
                op = BitConverter.ToInt32(head, 0);
                int length = BitConverter.ToInt32(head, 4);
                // Lengths above 1 MiB or negative are treated as a broken stream rather than
                // allocated.
                if (length < 0 || length > 1 << 20) return false;

                byte[] data = ReadExactly(s, length);
                if (data == null) return false;
                body = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data)) ?? body;
                return true;
            }
            catch (Exception) { return false; }
        }

        // Read() on a pipe will happily return fewer bytes than asked for.
        private static byte[] ReadExactly(Stream s, int count)
        {
            byte[] buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                // Zero bytes means the other end closed; a partial frame is discarded and returns
                // null.
                if (n <= 0) return null;
                got += n;
            }
            return buf;
        }
    }
}
