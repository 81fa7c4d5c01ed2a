// Stand-in for an outside mail server: an IMAP server over a folder of .eml files and an SMTP sink, both on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace MailStub;

/// <summary>IMAP: CAPABILITY, LOGIN (a wrong password gets NO), LIST, SELECT/EXAMINE, FETCH/UID FETCH (UID, FLAGS, RFC822.SIZE, BODY[]),
/// CLOSE, NOOP, LOGOUT over &lt;data&gt;/&lt;user&gt;/&lt;Folder&gt;/*.eml (message n is the n-th file by name, its UID is n).
/// SMTP: EHLO, AUTH PLAIN, MAIL, RCPT, DATA, RSET, QUIT; each message received is stored as &lt;data&gt;/smtp/&lt;n&gt;.eml.</summary>
public sealed class MailStubServer : IDisposable
{
    private static readonly Encoding Latin1 = Encoding.Latin1;
    private readonly TcpListener _imap, _smtp;

    public MailStubServer(string dataDir, int imapPort, int smtpPort)
    {
        DataDir = Path.GetFullPath(dataDir);
        _imap = new TcpListener(IPAddress.Loopback, imapPort);
        _smtp = new TcpListener(IPAddress.Loopback, smtpPort);
    }

    public string DataDir { get; }
    public int ImapPort => ((IPEndPoint)_imap.LocalEndpoint).Port;
    public int SmtpPort => ((IPEndPoint)_smtp.LocalEndpoint).Port;

    public void Start()
    {
        _imap.Start();
        _smtp.Start();
        _ = AcceptAsync(_imap, ImapSessionAsync);
        _ = AcceptAsync(_smtp, SmtpSessionAsync);
    }

    public void Dispose()
    {
        _imap.Stop();
        _smtp.Stop();
    }

    private static async Task AcceptAsync(TcpListener listener, Func<StreamReader, StreamWriter, Task> session)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var writer = new StreamWriter(stream, Latin1) { NewLine = "\r\n", AutoFlush = true };
                    try { await session(new StreamReader(stream, Latin1), writer); }
                    catch (IOException) { }
                }
            });
        }
    }

    private bool CheckPassword(string user, string password) =>
        File.Exists(Path.Combine(DataDir, "passwd")) && File.ReadLines(Path.Combine(DataDir, "passwd"))
            .Select(line => line.Split(' ', 2)).Any(p => p.Length == 2 && p[0] == user && p[1] == password);

    // ---------------------------------------------------------------- IMAP

    private async Task ImapSessionAsync(StreamReader reader, StreamWriter writer)
    {
        await writer.WriteLineAsync("* OK [CAPABILITY IMAP4rev1] IMAP stand-in ready");
        string? user = null;
        string[] selected = [];
        while (await ReadImapCommandAsync(reader, writer) is { Count: >= 2 } cmd)
        {
            var tag = cmd[0];
            var name = cmd[1].ToUpperInvariant();
            if (name == "UID" && cmd.Count > 2) name = "UID " + cmd[2].ToUpperInvariant();
            switch (name)
            {
                case "CAPABILITY":
                    await writer.WriteLineAsync("* CAPABILITY IMAP4rev1");
                    break;
                // CLOSE and UNSELECT only answer OK here. The selected folder stays in effect, so
                // a later FETCH still reads it, and CLOSE removes no messages. An IMAP server
                // would instead return to the authenticated state, and its CLOSE expunges messages
                // flagged \Deleted.
                case "NOOP" or "CLOSE" or "UNSELECT" or "CHECK":
                    break;
                case "LOGOUT":
                    await writer.WriteLineAsync("* BYE Logging out");
                    await writer.WriteLineAsync($"{tag} OK LOGOUT completed");
                    return;
                case "LOGIN" when cmd.Count >= 4:
                    if (!CheckPassword(cmd[2], cmd[3]))
                    {
                        await writer.WriteLineAsync($"{tag} NO [AUTHENTICATIONFAILED] Authentication failed: wrong user name or password.");
                        continue;
                    }
                    user = cmd[2];
                    break;
                case "LIST" or "LSUB" when user is not null && cmd.Count >= 4:
                    if (cmd[3] == "")
                        await writer.WriteLineAsync("* LIST (\\Noselect) \"/\" \"\"");
                    else
                        foreach (var folder in Folders(user).Where(f => Regex.IsMatch(f, "^" + Regex.Escape(cmd[3]).Replace("\\*", ".*").Replace("%", "[^/]*") + "$", RegexOptions.IgnoreCase)))
                            await writer.WriteLineAsync($"* {cmd[1].ToUpperInvariant()} () \"/\" \"{folder}\"");
                    break;
                case "SELECT" or "EXAMINE" when user is not null && cmd.Count >= 3:
                    var dir = Folders(user).FirstOrDefault(f => f.Equals(cmd[2], StringComparison.OrdinalIgnoreCase));
                    if (dir is null)
                    {
                        await writer.WriteLineAsync($"{tag} NO [NONEXISTENT] No such mailbox");
                        continue;
                    }
                    selected = Directory.GetFiles(Path.Combine(DataDir, user, dir), "*.eml").Order(StringComparer.Ordinal).ToArray();
                    await writer.WriteLineAsync("* FLAGS (\\Seen \\Answered \\Flagged \\Deleted \\Draft)");
                    await writer.WriteLineAsync($"* {selected.Length} EXISTS");
                    await writer.WriteLineAsync("* 0 RECENT");
                    await writer.WriteLineAsync("* OK [UIDVALIDITY 1] UIDs valid");
                    // UIDs are the message positions, so they shift when .eml files are added or
                    // removed while UIDVALIDITY stays 1. An IMAP server must change UIDVALIDITY
                    // whenever UIDs are reassigned.
                    await writer.WriteLineAsync($"* OK [UIDNEXT {selected.Length + 1}] Predicted next UID");
                    await writer.WriteLineAsync($"{tag} OK [{(name == "SELECT" ? "READ-WRITE" : "READ-ONLY")}] {name} completed");
                    continue;
                case "FETCH" or "UID FETCH" when user is not null && cmd.Count >= 4:
                    var uid = name == "UID FETCH";
                    var items = string.Join(' ', cmd.Skip(uid ? 4 : 3)).ToUpperInvariant();
                    foreach (var n in MessageSet(cmd[uid ? 3 : 2], selected.Length))
                    {
                        var parts = new List<string>();
                        if (uid || items.Contains("UID")) parts.Add($"UID {n}");
                        // Every message reports only \Seen and no flags are ever stored, unlike an
                        // IMAP server, which returns each message's own flags.
                        if (items.Contains("FLAGS")) parts.Add("FLAGS (\\Seen)");
                        var raw = Latin1.GetString(File.ReadAllBytes(selected[n - 1]));
                        if (items.Contains("RFC822.SIZE")) parts.Add($"RFC822.SIZE {raw.Length}");
                        if (items.Contains("BODY[]") || items.Contains("BODY.PEEK[]") || Regex.IsMatch(items, @"\bRFC822\b(?!\.)"))
                            parts.Add($"{(items.Contains("BODY") ? "BODY[]" : "RFC822")} {{{raw.Length}}}\r\n{raw}");
                        await writer.WriteLineAsync($"* {n} FETCH ({string.Join(' ', parts)})");
                    }
                    break;
                default:
                    await writer.WriteLineAsync($"{tag} {(user is null && name is not "LOGIN" ? "NO Log in first" : "BAD Command not understood")}");
                    continue;
            }
            await writer.WriteLineAsync($"{tag} OK {name} completed");
        }
    }

    private IEnumerable<string> Folders(string user)
    {
        var root = Path.Combine(DataDir, user);
        return Directory.Exists(root)
            ? Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Select(d => Path.GetRelativePath(root, d).Replace(Path.DirectorySeparatorChar, '/')).Order()
            : [];
    }

    /// <summary>"1", "2:4", "3:*", "1,5" over messages 1..count (UIDs are the same numbers).</summary>
    private static IEnumerable<int> MessageSet(string set, int count) =>
        set.Split(',').SelectMany(range =>
        {
            var ends = range.Split(':').Select(e => e == "*" ? count : int.Parse(e)).ToArray();
            var (lo, hi) = (Math.Min(ends[0], ends[^1]), Math.Min(Math.Max(ends[0], ends[^1]), count));
            return lo > hi ? [] : Enumerable.Range(lo, hi - lo + 1);
        }).Distinct();

    /// <summary>Reads one command as tokens: atoms, "quoted strings" and {n} literals (answered with a continuation).</summary>
    private static async Task<List<string>?> ReadImapCommandAsync(StreamReader reader, StreamWriter writer)
    {
        var tokens = new List<string>();
        while (true)
        {
            var line = await reader.ReadLineAsync();
            if (line is null) return null;
            var literal = Regex.Match(line, @"\{(\d+)(\+?)\}$");
            foreach (Match m in Regex.Matches(literal.Success ? line[..literal.Index] : line, "\"((?:\\\\.|[^\"\\\\])*)\"|(\\S+)"))
                tokens.Add(m.Groups[1].Success ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : m.Groups[2].Value);
            if (!literal.Success) return tokens;
            if (literal.Groups[2].Value == "") await writer.WriteLineAsync("+ Ready for literal data");
            var buffer = new char[int.Parse(literal.Groups[1].Value)];
            await reader.ReadBlockAsync(buffer);
            tokens.Add(new string(buffer));
        }
    }

    // ---------------------------------------------------------------- SMTP

    private async Task SmtpSessionAsync(StreamReader reader, StreamWriter writer)
    {
        await writer.WriteLineAsync("220 127.0.0.1 ESMTP stand-in ready");
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ', 2)[0].ToUpperInvariant();
            switch (verb)
            {
                case "EHLO":
                    await writer.WriteLineAsync("250-127.0.0.1 Hello\r\n250 AUTH PLAIN");
                    break;
                // MAIL, RCPT and HELO are accepted in any order, with no check of addresses or of
                // authentication, so DATA can even come before MAIL. An SMTP server would answer
                // 503 to a command out of sequence.
                case "HELO" or "MAIL" or "RCPT" or "RSET" or "NOOP":
                    await writer.WriteLineAsync("250 2.0.0 OK");
                    break;
                // The mechanism word is never checked, so any AUTH with a base64 argument is read
                // as PLAIN. A success is not remembered, since no command here requires it.
                case "AUTH":
                    var words = line.Split(' ');
                    if (words.Length < 3)
                    {
                        await writer.WriteLineAsync("334 ");
                        words = [.. words, await reader.ReadLineAsync() ?? ""];
                    }
                    var plain = Encoding.UTF8.GetString(Convert.FromBase64String(words[2])).Split('\0');
                    await writer.WriteLineAsync(plain.Length == 3 && CheckPassword(plain[1], plain[2])
                        ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
                    break;
                case "DATA":
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                        data.Append(dataLine.StartsWith('.') ? dataLine[1..] : dataLine).Append("\r\n");
                    var outbox = Directory.CreateDirectory(Path.Combine(DataDir, "smtp")).FullName;
                    lock (this)
                        File.WriteAllBytes(Path.Combine(outbox, $"{Directory.GetFiles(outbox).Length + 1}.eml"), Latin1.GetBytes(data.ToString()));
                    await writer.WriteLineAsync("250 2.0.0 Message stored");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 2.0.0 Bye");
                    return;
                default:
                    await writer.WriteLineAsync("502 5.5.2 Command not recognized");
                    break;
            }
        }
    }
}
