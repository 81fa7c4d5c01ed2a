// Stand-in for a local Ollama server (GET /api/version, GET /api/tags), serving the models found in its own model folder.
// Usage: dotnet run --project stubs/OllamaStub -- <port> [model folder]
// Model folder layout: <folder>/<model name>/<tag>, one file per model (e.g. models/llama3/latest is "llama3:latest").
// Also /api/pull (copies from the "library" folder beside the model folder, same layout), /api/ps, /api/generate (load/keep-alive), /api/create (see OllamaStubModels).
using OllamaStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 11434;
using var server = new OllamaStubServer(port, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "models"));
server.Start();
Console.WriteLine($"Ollama stand-in listening on {server.BaseUrl}, models from {server.ModelDir}");
await Task.Delay(Timeout.Infinite);
