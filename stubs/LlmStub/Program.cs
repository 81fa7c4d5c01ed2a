// Stand-in for an OpenAI-compatible LLM server (POST /v1/chat/completions with SSE streaming, GET /v1/models).
// It computes each reply from the request by plain text rules (see ReplyRules); no model, no canned answers.
// Usage: dotnet run --project stubs/LlmStub -- <port> [data folder]
// The data folder may hold models.txt (one model name a line); every request body is appended to requests.jsonl there.
using LlmStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 11500;
using var server = new LlmStubServer(port, args.Length > 1 ? args[1] : null);
server.Start();
Console.WriteLine($"LLM stand-in listening on {server.BaseUrl}");
await Task.Delay(Timeout.Infinite);
