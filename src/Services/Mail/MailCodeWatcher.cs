using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Win32;
using MimeKit;
using VelteRix.Prototype.UI.Nest;
using NoteStore = VelteRix.Prototype.UI.Notes.NoteStore;

namespace VelteRix.Prototype.Services.Mail;

/// <summary>
/// Every configured address gets its own IMAP connection and IDLE loop, so three accounts means
/// three sockets and three instant pushes, not one socket polling in turn. The junk folder that
/// verification codes often land in is watched at the same time over a second connection.
/// </summary>
internal static class MailCodeWatcher
{
    public static event Action<MailCode, string>? CodeArrived;

    /// UI thread.
    public static event Action<string, string>? StateChanged;

    /// Address -> what the wizard should say next to it.
    private static readonly Dictionary<string, string> _states =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, uint> _inboxLast = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, uint> _junkLast = new(StringComparer.Ordinal);
    private static readonly List<Conn> _conns = [];
    private static readonly object _wakeGate = new();
    private static CancellationTokenSource? _cts;
    private static Control? _ui;
    private static int _accountCount;
    private static bool _hooked;
    private static long _lastWakeTick;

    private static readonly Regex EmailRe = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+",
        RegexOptions.Compiled);

    public static string StateOf(string address)
    {
        // Addresses with no recorded state read as disconnected. Lookup ignores case.
        lock (_states) return _states.TryGetValue(address, out var s) ? s : "未连接";
    }

    public static void Start(Control ui)
    {
        _ui = ui;
        HookSystem();
        Restart();
    }

    public static void Restart()
    {
        Stop();
        // Stop leaves _ui set, so Restart works again after Start has run once. It does nothing
        // before that.
        if (_ui is null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        // Disabled accounts and accounts with an empty address get no connection and are not
        // counted.
        var accounts = MailAccounts.Load().Where(a => a.Enabled && a.Address.Length > 0).ToList();
        _accountCount = accounts.Count;
        foreach (var a in accounts)
        {
            var inbox = new Conn(a, false, cts.Token);
            var junk = new Conn(a, true, cts.Token);
            lock (_conns) { _conns.Add(inbox); _conns.Add(junk); }
            _ = Task.Run(inbox.RunAsync);
            _ = Task.Run(junk.RunAsync);
        }
    }

    public static void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
    }

    // ------------------------------------------------------------- wake

    /// <summary>
    /// Drops every connection at once, because a wake caused by the network changing can leave
    /// several sockets half open. The debounce absorbs the burst of events one switch produces.
    /// </summary>
    internal static void OnWake(string reason, bool force)
    {
        var now = Environment.TickCount64;
        lock (_wakeGate)
        {
            // A forced wake bypasses the two-second debounce but still resets it, so automatic
            // events right after are absorbed.
            if (!force && now - _lastWakeTick < 2000) return;
            _lastWakeTick = now;
        }
        List<Conn> all;
        // Snapshot under the lock: Wake and a finishing RunAsync may both touch the list, so it is
        // not iterated while locked.
        lock (_conns) all = [.. _conns];
        NoteStore.Log("mail wake reconnect reason=" + reason + " accounts=" + _accountCount);
        foreach (var c in all) c.Wake();
    }

    /// <summary>
    /// Resume and network changes do not wait for a retry delay to run out. The network-address
    /// event is what tells this after a switch between Wi-Fi and a phone hotspot.
    /// </summary>
    private static void HookSystem()
    {
        // Static handlers are attached once per process; a second Start would otherwise double
        // every wake.
        if (_hooked) return;
        _hooked = true;
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode == PowerModes.Resume) OnWake("resume", false);
            };
        }
        catch { }
        try
        {
            NetworkChange.NetworkAvailabilityChanged += (_, e) =>
            {
                if (e.IsAvailable) OnWake("net", false);
            };
            NetworkChange.NetworkAddressChanged += (_, _) => OnWake("net", false);
        }
        catch { }
    }

    /// <summary>Debug only.</summary>
    internal static void DebugRun(string cmd)
    {
        if (cmd == "wake") OnWake("resume", true);
        else if (cmd == "copy") SensitiveClipboard.DebugCopy();
        else if (cmd == "type") NestTopHandle.DebugType();
        else if (cmd.StartsWith("settingsshot:", StringComparison.Ordinal))
            UI.MailSettingsWindow.DebugShot(cmd[13..], Storage.ConfigurationService.ConfigDir);
    }

    private static void Post(Action a)
    {
        var ui = _ui;
        if (ui is null || ui.IsDisposed || !ui.IsHandleCreated) return;
        try { ui.BeginInvoke(a); } catch { }
    }

    private static void SetState(string address, string state)
    {
        lock (_states) _states[address] = state;
        Post(() => StateChanged?.Invoke(address, state));
    }

    // ------------------------------------------------------------- one connection

    private sealed class Conn
    {
        private static readonly int[] RetrySteps = [5, 15, 30, 60];
        private readonly MailAccount _acc;
        private readonly bool _junk;
        private readonly CancellationToken _ct;
        private readonly object _gate = new();
        private CancellationTokenSource? _wait;
        private ImapClient? _client;
        private bool _woke;
        private int _step;

        public Conn(MailAccount acc, bool junk, CancellationToken ct)
        {
            _acc = acc;
            _junk = junk;
            _ct = ct;
        }

        /// <summary>
        /// Cancels a pending wait and drops the live socket, so the loop reconnects right away.
        /// The socket is disposed outside the lock.
        /// </summary>
        public void Wake()
        {
            ImapClient? c;
            lock (_gate)
            {
                _woke = true;
                _step = 0;
                // Cancels either a retry wait or the IDLE token stored in _wait, so both paths
                // return promptly.
                try { _wait?.Cancel(); } catch { }
                c = _client;
                _client = null;
            }
            if (c is not null)
                _ = Task.Run(() => { try { c.Dispose(); } catch { } });
        }

        private bool Woke { get { lock (_gate) return _woke; } }

        public async Task RunAsync()
        {
            try { await RunLoopAsync(); }
            finally
            {
                // Connections remove themselves on exit; Restart re-adds fresh ones, so old loops
                // left over after Stop never receive wakes.
                lock (_conns) _conns.Remove(this);
                // Only the inbox connection owns the visible state, which avoids two loops writing
                // the same address.
                if (!_junk && _ct.IsCancellationRequested)
                    SetState(_acc.Address, "未连接");
            }
        }

        private async Task RunLoopAsync()
        {
            var key = MailAccounts.KeyOf(_acc.Address);
            while (!_ct.IsCancellationRequested)
            {
                var ms = _acc.IsMs;
                string? pwd = null;
                if (!ms)
                {
                    // Plain IMAP logs in with the stored authorization code; Microsoft accounts get
                    // an OAuth token after the connect instead.
                    pwd = CredentialStore.Read(key);
                    if (string.IsNullOrEmpty(pwd))
                    {
                        if (!_junk) SetState(_acc.Address, "没有授权码");
                        return;
                    }
                }

                // Cleared before the session so a wake during connect is seen by the catch filters
                // and the Woke check below.
                lock (_gate) _woke = false;
                var auth = false;
                try
                {
                    // False only when the junk folder cannot be found; that loop then ends for
                    // good without retrying.
                    if (!await SessionAsync(pwd, key)) break;
                }
                catch (OperationCanceledException) when (_ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception) when (Woke)
                {
                    // A wake cancelled the wait or closed the socket on purpose; no failure to report.
                }
                catch (MsReloginException)
                {
                    if (!_junk) SetState(_acc.Address, "需要重新登录");
                    NoteStore.Log("mail ms relogin needed " + Mask(_acc.Address));
                    auth = true;
                }
                catch (AuthenticationException)
                {
                    if (!_junk) SetState(_acc.Address, ms ? "需要重新登录" : "授权码不对");
                    NoteStore.Log((ms ? "mail ms auth rejected " : "mail auth failed ") + Mask(_acc.Address));
                    auth = true;
                }
                catch (Exception ex) when (!Woke)
                {
                    if (!_junk) SetState(_acc.Address, "连不上，稍后重试");
                    NoteStore.Log((_junk ? "mail junk error " : "mail error ") + Mask(_acc.Address)
                        + " " + (ms ? ex.GetType().Name : Clip80(Scrub(ex.Message, _acc.Address, pwd))));
                }

                // After a wake the loop reconnects immediately without consuming a retry step.
                if (Woke) continue;
                // Rejected credentials wait five minutes, so a wrong code is not retried at the
                // backoff pace.
                var delay = auth ? TimeSpan.FromMinutes(5) : NextStep();
                if (!await WaitAsync(delay)) break;
                // Credentials are read fresh each round so an updated authorization code is picked
                // up without a restart.
                pwd = null;
            }
        }

        /// <summary>5s, 15s, 30s, then 60s from then on. Resets once a session gets through.</summary>
        private TimeSpan NextStep()
        {
            int i;
            // The index is clamped, so the step counter may keep growing while the delay stays at
            // 60 s.
            lock (_gate) { i = Math.Min(_step, RetrySteps.Length - 1); _step++; }
            return TimeSpan.FromSeconds(RetrySteps[i]);
        }

        /// <summary>Sleeps, ending early on a wake or on shutdown. False only on shutdown.</summary>
        private async Task<bool> WaitAsync(TimeSpan d)
        {
            if (_ct.IsCancellationRequested) return false;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_ct);
            lock (_gate)
            {
                // A wake landed just before this wait was armed: do not sleep through it.
                if (_woke) return true;
                // Publishing the source under the same lock Wake takes closes the gap between
                // checking _woke and waiting.
                _wait = cts;
            }
            try { await Task.Delay(d, cts.Token); }
            catch (OperationCanceledException) { }
            finally { lock (_gate) _wait = null; }
            // A wake-cancelled delay returns true; only shutdown returns false.
            return !_ct.IsCancellationRequested;
        }

        /// <summary>
        /// A Microsoft access token lasts an hour. The connect is what takes the time, so OAuth is
        /// resolved after the socket is up: the token is then issued against a live connection and
        /// authentication follows immediately, instead of handing the server a token that may
        /// expire while the handshake is still running.
        /// </summary>
        private async Task<ImapClient> OpenClientAsync(string? pwd)
        {
            var ms = _acc.IsMs;
            for (var attempt = 0; ; attempt++)
            {
                var client = new ImapClient { Timeout = 30000 };
                // Published before connecting so a wake can dispose a socket that is still
                // mid-handshake.
                lock (_gate) _client = client;
                try
                {
                    await client.ConnectAsync(_acc.Host, _acc.Port, _acc.Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None, _ct);
                    if (ms)
                    {
                        // Passing attempt > 0 asks for a fresh token on the single retry.
                        var token = await MsOAuth.GetTokenAsync(_acc, attempt > 0, _ct);
                        await client.AuthenticateAsync(new SaslMechanismOAuth2(_acc.Address, token), _ct);
                    }
                    else await client.AuthenticateAsync(_acc.Address, pwd!, _ct);
                    return client;
                }
                catch (AuthenticationException) when (ms && attempt == 0)
                {
                    // One retry from a fresh token, in case the server moved the expiry under us.
                    try { client.Dispose(); } catch { }
                }
                catch
                {
                    try { client.Dispose(); } catch { }
                    throw;
                }
            }
        }

        private async Task<bool> SessionAsync(string? pwd, string key)
        {
            if (!_junk) SetState(_acc.Address, "连接中…");
            using var client = await OpenClientAsync(pwd);
            // ID is sent before any folder is opened.
            if (client.Capabilities.HasFlag(ImapCapabilities.Id))
            {
                try
                {
                    await client.IdentifyAsync(new ImapImplementation
                    {
                        Name = "VelteRix",
                        Version = "2.73",
                        Vendor = "VelteRix",
                    }, _ct);
                }
                catch { }
            }
            if (_junk) return await JunkSessionAsync(client, key);

            var inbox = client.Inbox;
            await inbox.OpenAsync(FolderAccess.ReadOnly, _ct);
            if (!_inboxLast.ContainsKey(key))
                _inboxLast.TryAdd(key, (uint)(inbox.UidNext?.Id > 0 ? (int)inbox.UidNext.Value.Id - 1 : 0));
            SetState(_acc.Address, "已连接");
            // The backoff resets only after the inbox is actually open, not merely after login.
            lock (_gate) _step = 0;
            NoteStore.Log("mail connected " + Mask(_acc.Address));

            while (!_ct.IsCancellationRequested && client.IsConnected && !Woke)
            {
                var last = (uint)(_inboxLast.TryGetValue(key, out var l) ? (int)l : 0);
                // Records the returned UID as the new watermark for the account key. The watermark
                // is shared with the next session, so after a reconnect only mail past it is
                // fetched.
                _inboxLast[key] = await CheckNew(inbox, _acc.Address, last, false, _ct);
                if (client.Capabilities.HasFlag(ImapCapabilities.Idle))
                    await IdleOnceAsync(client, inbox);
                else if (!await WaitAsync(TimeSpan.FromSeconds(20)))
                    break;
            }
            return true;
        }

        /// <summary>One IDLE round, re-armed roughly every two minutes so no server drops it.</summary>
        private async Task IdleOnceAsync(ImapClient client, IMailFolder inbox)
        {
            using var done = CancellationTokenSource.CreateLinkedTokenSource(_ct);
            // The two-minute limit ends the wait by cancelling the "done" token while the session
            // token stays live, so IDLE returns and the loop re-fetches.
            done.CancelAfter(TimeSpan.FromMinutes(2));
            // A count change ends IDLE early so new mail is fetched at once. Cancelling the token
            // again after it has fired is harmless.
            EventHandler<EventArgs> arrived = (_, _) => { try { done.Cancel(); } catch { } };
            inbox.CountChanged += arrived;
            lock (_gate) _wait = done;
            try { await client.IdleAsync(done.Token, _ct); }
            finally
            {
                inbox.CountChanged -= arrived;
                lock (_gate) _wait = null;
            }
        }

        /// <summary>
        /// The junk folder is polled every twenty seconds for a new UIDNEXT rather than watched
        /// with IDLE.
        /// </summary>
        private async Task<bool> JunkSessionAsync(ImapClient client, string key)
        {
            var junk = await FindJunkAsync(client, _ct);
            if (junk is null)
            {
                NoteStore.Log("mail junk none");
                return false;
            }
            await junk.StatusAsync(StatusItems.UidNext, _ct);
            if (!_junkLast.ContainsKey(key))
                _junkLast.TryAdd(key, (uint)(junk.UidNext?.Id > 0 ? (int)junk.UidNext.Value.Id - 1 : 0));
            lock (_gate) _step = 0;
            NoteStore.Log("mail junk watching " + Mask(_acc.Address));

            while (!_ct.IsCancellationRequested && client.IsConnected && !Woke)
            {
                if (!await WaitAsync(TimeSpan.FromSeconds(20))) break;
                if (Woke) break;
                await junk.StatusAsync(StatusItems.UidNext, _ct);
                var last = (uint)(_junkLast.TryGetValue(key, out var l) ? (int)l : 0);
                // When nothing is newer the server answers with its current UIDNEXT, which is the
                // same as what is already recorded, so the poll costs one round trip and no fetch.
                if (junk.UidNext is { } next && next.Id > last + 1u)
                {
                    await junk.OpenAsync(FolderAccess.ReadOnly, _ct);
                    // The folder is closed even when the fetch throws, and the error is rethrown
                    // afterwards so the session loop still sees it.
                    Exception? caught = null;
                    try { _junkLast[key] = await CheckNew(junk, _acc.Address, last, true, _ct); }
                    catch (Exception ex) { caught = ex; }
                    try { await junk.CloseAsync(false, _ct); } catch { }
                    if (caught is not null) throw caught;
                }
            }
            return true;
        }

        /// <summary>The folder carrying the mailbox's junk, however the server names it.</summary>
        private static async Task<IMailFolder?> FindJunkAsync(ImapClient client, CancellationToken ct)
        {
            // The special-use lookup can fail or return nothing on servers without that extension.
            // In that case the folders are matched by name.
            try { var special = client.GetFolder(SpecialFolder.Junk); if (special is not null) return special; }
            catch (OperationCanceledException) { throw; }
            catch { }
            try
            {
                // Only top-level folders of the first personal namespace are searched.
                return (await client.GetFoldersAsync(client.PersonalNamespaces[0], false, ct))
                    .FirstOrDefault(f => MailFolders.IsJunkName(f.Name) || MailFolders.IsJunkName(f.FullName));
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }
    }

    // ------------------------------------------------------------- fetching

    /// <summary>
    /// Fetches everything past <paramref name="lastUid"/> and returns the new watermark. Only the
    /// UID and arrival time are listed first, so messages older than fifteen minutes are skipped
    /// without being downloaded.
    /// </summary>
    private static async Task<uint> CheckNew(
        IMailFolder folder, string address, uint lastUid, bool junk, CancellationToken ct)
    {
        // An IMAP range n:* always includes the highest existing UID, even when it is below n.
        // That is why each item is compared against lastUid again below.
        var range = new UniqueIdRange(new UniqueId(lastUid + 1), UniqueId.MaxValue);
        var list = await folder.FetchAsync(range,
            MessageSummaryItems.InternalDate | MessageSummaryItems.UniqueId, ct);
        foreach (var item in list.OrderBy(i => i.UniqueId.Id))
        {
            if (item.UniqueId.Id <= lastUid) continue;
            // The watermark moves past every listed UID, including skipped old mail and messages
            // that fail to parse, so none of them is fetched twice.
            lastUid = item.UniqueId.Id;
            // Mail whose arrival time is more than fifteen minutes old is not downloaded. A
            // message with no internal date is still downloaded.
            if (item.InternalDate is { } d && DateTimeOffset.Now - d > TimeSpan.FromMinutes(15)) continue;
            try
            {
                var msg = await folder.GetMessageAsync(item.UniqueId, ct);
                // Junk can carry the same Message-ID as the copy delivered to the inbox. Whichever
                // folder turned up first is what gets used.
                if (MailSeen.SeenBefore(msg.MessageId)) continue;
                var from = msg.From.Mailboxes.FirstOrDefault();
                var bulk = msg.Headers.Contains(MimeKit.HeaderId.Precedence);
                // The plain-text body is preferred; the HTML body is only read when there is none.
                var code = MailCodeExtractor.Extract(
                    msg.Subject, from?.Name, from?.Address, msg.TextBody ?? msg.HtmlBody, bulk);
                if (code is null) continue;

                // A code that happens to be six digits is not a sender, and would otherwise land
                // in the log in full.
                var logged = code.Source.Any(char.IsAsciiDigit) ? "?" : Scrub(code.Source, address, null);
                NoteStore.Log("mail code from " + logged
                    + " (" + Mask(address) + (junk ? ", junk" : "") + ")");
                // Handlers run on the UI thread. Nothing is delivered when the window has no
                // handle yet or is disposed.
                Post(() => CodeArrived?.Invoke(code, address));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException
                or ImapProtocolException or ServiceNotConnectedException)
            {
                // The connection is gone: this message is fetched again on the next session.
                return item.UniqueId.Id - 1;
            }
            catch { }
        }
        return lastUid;
    }

    // ------------------------------------------------------------- test

    /// <summary>
    /// Logs in, opens the inbox, logs out. The whole job up to <paramref name="ct"/>'s timeout.
    /// Returns null on success, otherwise a sentence that says what to do next.
    /// </summary>
    public static async Task<string?> TestAsync(
        string address, string host, int port, string password, CancellationToken ct)
    {
        var prov = ProviderOf(host);
        try
        {
            using var client = new ImapClient { Timeout = 20000 };
            await client.ConnectAsync(host, port, SecureSocketOptions.SslOnConnect, ct);
            await client.AuthenticateAsync(address, password, ct);
            if (client.Capabilities.HasFlag(ImapCapabilities.Id))
            {
                try
                {
                    await client.IdentifyAsync(new ImapImplementation
                    {
                        Name = "VelteRix",
                        Version = "2.73",
                        Vendor = "VelteRix",
                    }, ct);
                }
                catch { }
            }
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly, ct);
            await client.DisconnectAsync(true, ct);
            NoteStore.Log("mail test ok " + prov);
            return null;
        }
        catch (AuthenticationException)
        {
            NoteStore.Log("mail test fail " + prov + " auth");
            return "登录被拒：请确认填的是「授权码 / 应用专用密码」，"
                + "不是邮箱登录密码，并且已经在邮箱设置里开启了 IMAP";
        }
        catch (OperationCanceledException)
        {
            NoteStore.Log("mail test fail " + prov + " timeout");
            return "超时了，检查一下网络";
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            if (msg.Contains("Unsafe", StringComparison.OrdinalIgnoreCase))
            {
                NoteStore.Log("mail test fail " + prov + " unsafe");
                return "邮箱拒绝了这次登录（网易邮箱需要在设置里开启 IMAP 并使用授权码）";
            }
            NoteStore.Log("mail test fail " + prov + (ex is SocketException or IOException ? " connect" : " other"));
            return "连不上服务器 " + host + "："
                + (msg.Length > 60 ? msg[..60] + "…" : msg);
        }
    }

    public static async Task<string?> TestMsAsync(MailAccount acc, CancellationToken ct)
    {
        try
        {
            var token = await MsOAuth.GetTokenAsync(acc, false, ct);
            using var client = new ImapClient { Timeout = 20000 };
            await client.ConnectAsync(acc.Host, acc.Port, SecureSocketOptions.SslOnConnect, ct);
            await client.AuthenticateAsync(new SaslMechanismOAuth2(acc.Address, token), ct);
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly, ct);
            await client.DisconnectAsync(true, ct);
            NoteStore.Log("mail test ok outlook (oauth)");
            return null;
        }
        catch (MsReloginException)
        {
            NoteStore.Log("mail test fail outlook relogin");
            return "需要重新登录";
        }
        catch (AuthenticationException)
        {
            NoteStore.Log("mail test fail outlook auth");
            return "微软拒绝了邮箱登录：请到 outlook.live.com → 设置 → 邮件 → 转发和 IMAP，"
                + "确认「允许设备和应用使用 IMAP」是开着的";
        }
        catch (OperationCanceledException)
        {
            NoteStore.Log("mail test fail outlook timeout");
            return "超时了，检查一下网络";
        }
        catch (Exception ex)
        {
            NoteStore.Log("mail test fail outlook " + ex.GetType().Name);
            return "连不上微软邮箱服务器，检查一下网络（" + ex.GetType().Name + "）";
        }
    }

    private static string ProviderOf(string host)
    {
        var parts = (host ?? "").Trim().ToLowerInvariant().Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Example: imap.163.com gives "163". A two-part host yields its first label.
        return parts.Length >= 3 ? parts[^2] : (parts.Length > 0 ? parts[0] : "unknown");
    }

    // ------------------------------------------------------------- redaction

    /// <summary>
    /// Strips the address, the password and anything that looks like an address out of text that is
    /// about to be logged. The code itself never passes through here.
    /// </summary>
    internal static string Scrub(string? text, string? address, string? pwd)
    {
        var s = text ?? string.Empty;
        // Passwords shorter than four characters are not replaced, which avoids masking common
        // short substrings all over the message.
        if (!string.IsNullOrEmpty(pwd) && pwd.Length >= 4)
            s = s.Replace(pwd, "<授权码>", StringComparison.Ordinal);
        if (!string.IsNullOrEmpty(address))
            s = s.Replace(address, "<邮箱>", StringComparison.OrdinalIgnoreCase);
        // Runs last so that any remaining address-shaped text, including the server's own, is
        // masked too.
        return EmailRe.Replace(s, "<邮箱>");
    }

    private static string Clip80(string s) => s.Length <= 80 ? s : s[..80];

    private static string Mask(string address)
    {
        var i = address.IndexOf('@');
        // Example: ab***@x.com. A local part of two characters or fewer collapses to *** entirely.
        return i > 2 ? address[..2] + "***" + address[i..] : "***";
    }
}
