// Stands in for a mail provider's IMAP server (imap.qq.com, imap.163.com, …), which can't be reached here: an IMAP4rev1 server
// over TcpListener on 127.0.0.1, plain TCP (no TLS), that speaks what MailKit's ImapClient sends for MailCodeWatcher: greeting,
// CAPABILITY, LOGIN, LIST, SELECT/EXAMINE, STATUS, FETCH/UID FETCH (UID, FLAGS, INTERNALDATE, RFC822.SIZE, BODY[]), IDLE,
// NOOP, CLOSE, LOGOUT. The mail is the files of one folder:
//   <folder>/*.eml         the INBOX, one message a file; its INTERNALDATE is the file's last write time
//   <folder>/<name>/*.eml  another mailbox called <name> (e.g. Junk, which the watcher's junk connection finds by name)
// A file dropped in later is a new message with the next UID, and a client in IDLE is told at once. Files are only ever added,
// so a message's UID is also its sequence number. LOGIN takes only the user/password pair given to Start: anything else gets
// NO [AUTHENTICATIONFAILED]. MailCodeWatcher reaches it through an account in mail_accounts.json with Host 127.0.0.1, the port
// Start returned and "Ssl": false (its password in CredentialStore). Tests call Start(folder, user, password) and Stop().
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace VelteRix.Prototype.Stubs;

public static class MailStandIn
{
    const string Caps = "IMAP4rev1 IDLE";
    static TcpListener? _listener;
    static string _folder = "", _user = "", _password = "";
    static uint _uidValidity;
    static readonly List<TcpClient> _open = [];
    // Mailbox folder -> its files in UID order (UID = place + 1), kept while the stand-in runs so UIDs stay put.
    static readonly Dictionary<string, List<string>> _uids = new(StringComparer.Ordinal);

    /// <summary>Listens on 127.0.0.1:port (0 = a free port) and returns the port.</summary>
    public static int Start(string folder, string user, string password, int port = 0)
    {
        (_folder, _user, _password) = (Path.GetFullPath(folder), user, password);
        _uidValidity = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (_uids) _uids.Clear();
        var listener = _listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // Ends when Stop stops the listener (AcceptTcpClientAsync then throws).
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                lock (_open) _open.Add(tcp);
                _ = Task.Run(() => Serve(tcp));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static void Stop()
    {
        _listener?.Stop();
        _listener = null;
        lock (_open) { foreach (var c in _open) c.Close(); _open.Clear(); }
    }

    static async Task Serve(TcpClient tcp)
    {
        var buf = new byte[8192];
        int len = 0, pos = 0;
        string? box = null;   // the selected mailbox's folder
        int known = 0;        // messages the client has been told of
        var authed = false;
        try
        {
            using var stream = tcp.GetStream();
            Task Send(string s) { var b = Encoding.UTF8.GetBytes(s + "\r\n"); return stream.WriteAsync(b, 0, b.Length); }
            async Task<bool> More()
            {
                if (pos < len) return true;
                (pos, len) = (0, await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false));
                return len > 0;
            }
            async Task<string?> ReadLine()
            {
                var line = new MemoryStream();
                while (true)
                {
                    if (!await More().ConfigureAwait(false)) return null;
                    var b = buf[pos++];
                    if (b == '\n') return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                    line.WriteByte(b);
                }
            }
            // One command; a literal {n} (after "+" when it is not {n+}) is read in and put back as a quoted string.
            async Task<string?> ReadCommand()
            {
                var sb = new StringBuilder();
                while (true)
                {
                    if (await ReadLine().ConfigureAwait(false) is not { } line) return null;
                    var m = Regex.Match(line, @"\{(\d+)(\+?)\}$");
                    if (!m.Success) return sb.Append(line).ToString();
                    if (m.Groups[2].Length == 0) await Send("+ Ready for literal data").ConfigureAwait(false);
                    var lit = new MemoryStream();
                    for (int n = int.Parse(m.Groups[1].Value); n > 0; n--)
                    {
                        if (!await More().ConfigureAwait(false)) return null;
                        lit.WriteByte(buf[pos++]);
                    }
                    sb.Append(line, 0, m.Index).Append(Quote(Encoding.UTF8.GetString(lit.ToArray())));
                }
            }
            async Task TellNew()
            {
                if (box != null && Messages(box).Count is var n && n > known) { known = n; await Send($"* {n} EXISTS").ConfigureAwait(false); }
            }

            await Send($"* OK [CAPABILITY {Caps}] MailStandIn ready").ConfigureAwait(false);
            while (await ReadCommand().ConfigureAwait(false) is { } command)
            {
                var a = Args(command);
                if (a.Count < 2) { await Send("* BAD No command").ConfigureAwait(false); continue; }
                string tag = a[0], cmd = a[1].ToUpperInvariant();
                var uid = cmd == "UID" && a.Count > 2;
                if (uid) cmd = a[2].ToUpperInvariant();
                var args = a.Skip(uid ? 3 : 2).ToList();
                if (!authed && cmd is not ("CAPABILITY" or "NOOP" or "LOGIN" or "LOGOUT"))
                {
                    await Send(tag + " BAD Log in first").ConfigureAwait(false);
                    continue;
                }
                string? no = null;
                try
                {
                    switch (cmd)
                    {
                        case "CAPABILITY": await Send("* CAPABILITY " + Caps).ConfigureAwait(false); break;
                        case "NOOP": case "CHECK": break;
                        case "LOGOUT":
                            await Send("* BYE MailStandIn logging out").ConfigureAwait(false);
                            await Send(tag + " OK LOGOUT completed").ConfigureAwait(false);
                            return;
                        case "LOGIN":
                            authed = args.Count == 2 && string.Equals(args[0], _user, StringComparison.OrdinalIgnoreCase) && args[1] == _password;
                            if (!authed) no = "[AUTHENTICATIONFAILED] Invalid credentials";
                            break;
                        case "LIST":
                            // LIST "" "" asks for the hierarchy delimiter only.
                            if (args[1].Length == 0) await Send("* LIST (\\Noselect) \"/\" \"\"").ConfigureAwait(false);
                            else
                            {
                                var like = new Regex("^" + Regex.Escape(args[0] + args[1]).Replace(@"\*", ".*").Replace("%", "[^/]*") + "$", RegexOptions.IgnoreCase);
                                foreach (var name in Boxes().Where(n => like.IsMatch(n)))
                                    await Send("* LIST (\\HasNoChildren) \"/\" " + Quote(name)).ConfigureAwait(false);
                            }
                            break;
                        case "SELECT": case "EXAMINE":
                            box = Dir(args[0]);
                            if (box == null) { no = "[NONEXISTENT] No such mailbox"; break; }
                            known = Messages(box).Count;
                            await Send("* FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)").ConfigureAwait(false);
                            await Send("* OK [PERMANENTFLAGS ()] No permanent flags").ConfigureAwait(false);
                            await Send($"* {known} EXISTS").ConfigureAwait(false);
                            await Send("* 0 RECENT").ConfigureAwait(false);
                            await Send($"* OK [UIDVALIDITY {_uidValidity}] UIDs valid").ConfigureAwait(false);
                            await Send($"* OK [UIDNEXT {known + 1}] Predicted next UID").ConfigureAwait(false);
                            await Send($"{tag} OK [READ-ONLY] {cmd} completed").ConfigureAwait(false);
                            continue;
                        case "STATUS":
                            if (Dir(args[0]) is not { } dir) { no = "[NONEXISTENT] No such mailbox"; break; }
                            var count = Messages(dir).Count;
                            // No message ever gets \Seen here, so all are unseen.
                            var items = args[1].Trim('(', ')').Split(' ').Select(i => i.ToUpperInvariant()).Select(i => i + " " + (i switch
                            {
                                "MESSAGES" or "UNSEEN" => count,
                                "UIDNEXT" => count + 1,
                                "UIDVALIDITY" => _uidValidity,
                                "RECENT" => 0,
                                _ => throw new FormatException(i),
                            }));
                            await Send($"* STATUS {Quote(args[0])} ({string.Join(" ", items)})").ConfigureAwait(false);
                            break;
                        case "CLOSE":
                            box = null;
                            break;
                        case "FETCH":
                            if (box == null) throw new FormatException("No mailbox selected");
                            var files = Messages(box);
                            var want = args[1].StartsWith("(") ? Args(args[1].Substring(1, args[1].Length - 2)) : [args[1]];
                            want = want.Select(w => w.ToUpperInvariant()).ToList();
                            if (uid && !want.Contains("UID")) want.Insert(0, "UID");
                            if (want.FirstOrDefault(w => w is not ("UID" or "FLAGS" or "INTERNALDATE" or "RFC822.SIZE" or "BODY[]" or "BODY.PEEK[]")) is { } unknown)
                                throw new FormatException(unknown);
                            for (int i = 1; i <= files.Count; i++)
                                if (InSet(args[0], i, files.Count) && Fetched(i, files[i - 1], want) is { } reply)
                                    await stream.WriteAsync(reply, 0, reply.Length).ConfigureAwait(false);
                            break;
                        case "IDLE":
                            if (box == null) throw new FormatException("No mailbox selected");
                            await Send("+ idling").ConfigureAwait(false);
                            var done = ReadLine();
                            while (!done.IsCompleted)
                            {
                                await Task.WhenAny(done, Task.Delay(500)).ConfigureAwait(false);
                                await TellNew().ConfigureAwait(false);
                            }
                            if (await done.ConfigureAwait(false) is null) return;
                            break;
                        default:
                            throw new FormatException("Unknown command " + cmd);
                    }
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException)
                {
                    await Send(tag + " BAD " + ex.Message).ConfigureAwait(false);
                    continue;
                }
                await TellNew().ConfigureAwait(false);
                await Send(tag + (no == null ? $" OK {cmd} completed" : " NO " + no)).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
        finally
        {
            lock (_open) _open.Remove(tcp);
            tcp.Close();
        }
    }

    /// <summary>One "* n FETCH (…)" answer, the body as a literal; null when the file can't be read.</summary>
    static byte[]? Fetched(int n, string file, List<string> want)
    {
        byte[] data;
        try { data = File.ReadAllBytes(file); }
        catch (IOException) { return null; }
        var ms = new MemoryStream();
        void W(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
        W($"* {n} FETCH (");
        W(string.Join(" ", want.Select(w => w switch
        {
            "UID" => "UID " + n,
            "FLAGS" => "FLAGS ()",
            "INTERNALDATE" => "INTERNALDATE " + Quote(Date(File.GetLastWriteTime(file))),
            "RFC822.SIZE" => "RFC822.SIZE " + data.Length,
            _ => null,
        }).Where(s => s != null)));
        if (want.Any(w => w.StartsWith("BODY")))
        {
            W((want.Count > 1 ? " " : "") + "BODY[] {" + data.Length + "}\r\n");
            ms.Write(data, 0, data.Length);
        }
        W(")\r\n");
        return ms.ToArray();
    }

    static List<string> Messages(string dir)
    {
        lock (_uids)
        {
            if (!_uids.TryGetValue(dir, out var list)) _uids[dir] = list = [];
            var known = new HashSet<string>(list);
            list.AddRange(new DirectoryInfo(dir).GetFiles("*.eml").Where(f => !known.Contains(f.FullName))
                .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal).Select(f => f.FullName));
            return [.. list];
        }
    }

    static IEnumerable<string> Boxes() => new[] { "INBOX" }.Concat(Directory.GetDirectories(_folder).Select(Path.GetFileName));

    static string? Dir(string name) =>
        name.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? _folder
        : Boxes().Contains(name) ? Path.Combine(_folder, name) : null;

    /// <summary>Whether n is in an IMAP sequence set such as "1,4:7" or "5:*" (* = the highest, a:b = b:a).</summary>
    static bool InSet(string set, int n, int max) => set.Split(',').Any(part =>
    {
        var ab = part.Split(':').Select(s => s == "*" ? max : int.Parse(s)).ToArray();
        return n >= ab.Min() && n <= ab.Max();
    });

    /// <summary>The words of a command: atoms (a bracketed or parenthesised run stays one word) and quoted strings.</summary>
    static List<string> Args(string s)
    {
        var r = new List<string>();
        for (int i = 0; i < s.Length;)
        {
            if (s[i] == ' ') { i++; continue; }
            var sb = new StringBuilder();
            if (s[i] == '"')
            {
                for (i++; i < s.Length && s[i] != '"'; i++) sb.Append(s[i] == '\\' ? s[++i] : s[i]);
                i++;
            }
            else
                for (int depth = 0; i < s.Length && (depth > 0 || s[i] != ' '); i++)
                {
                    depth += s[i] is '(' or '[' ? 1 : s[i] is ')' or ']' ? -1 : 0;
                    sb.Append(s[i]);
                }
            r.Add(sb.ToString());
        }
        return r;
    }

    static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>IMAP's date-time: "17-Jul-2026 02:44:25 +0800".</summary>
    static string Date(DateTime t)
    {
        var off = TimeZoneInfo.Local.GetUtcOffset(t);
        return t.ToString("dd-MMM-yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + (off < TimeSpan.Zero ? "-" : "+") + off.ToString("hhmm");
    }
}
