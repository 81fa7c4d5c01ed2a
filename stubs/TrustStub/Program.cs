// Stand-in for the trust layer's outside authorities: the timestamp authority (POST /timestamp) and the qualified
// signature authority (POST /sign). It stamps and signs the SHA-256 a client sends with its own key (HMAC-SHA256);
// it is no qualified service and its receipts prove nothing outside this machine.
// Usage: dotnet run --project stubs/TrustStub -- <port> [data folder]
// The data folder keeps the key (key.bin) and a log of every receipt issued (issued.jsonl).
using TrustStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 11600;
using var server = new TrustStubServer(port, args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "trust-stub"));
server.Start();
Console.WriteLine($"Trust layer stand-in listening on {server.BaseUrl}");
await Task.Delay(Timeout.Infinite);
