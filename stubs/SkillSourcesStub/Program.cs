// Stand-in for the remote skill sources the skills manager talks to: the GitHub REST API (commits, git trees, contents),
// the skillsmp.com skill search and the smithery.ai MCP server registry. Serves their HTTP calls on 127.0.0.1 from a
// data folder: data/github/<owner>/<repo>/... are repositories, data/mcp/*.json are registry servers.
// Usage: dotnet run --project stubs/SkillSourcesStub -- <port> [dataDir]

var port = args.Length > 0 ? int.Parse(args[0]) : 5290;
var dataDir = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "skillsources");
using var server = SkillSourcesStub.SkillSourcesServer.Start(port, dataDir);
Console.WriteLine($"Skill sources stand-in on http://127.0.0.1:{port}/ serving {Path.GetFullPath(dataDir)}");
await Task.Delay(Timeout.Infinite);
