// Stand-in for an outside mail server: IMAP (login, list, select/examine, fetch) over a folder of .eml files,
// and an SMTP sink that stores the messages it receives.
// Usage: dotnet run --project stubs/MailStub -- <imap port> <smtp port> [data folder]
// Data folder layout: <data>/passwd ("user password" lines), <data>/<user>/<Folder>/*.eml; received mail goes to <data>/smtp/.
using MailStub;

var imapPort = args.Length > 0 ? int.Parse(args[0]) : 1143;
var smtpPort = args.Length > 1 ? int.Parse(args[1]) : 1025;
using var server = new MailStubServer(args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "maildata"), imapPort, smtpPort);
server.Start();
Console.WriteLine($"Mail stand-in: IMAP on 127.0.0.1:{server.ImapPort}, SMTP on 127.0.0.1:{server.SmtpPort}, data in {server.DataDir}");
await Task.Delay(Timeout.Infinite);
