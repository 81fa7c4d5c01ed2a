// Stand-in for the local CLI that drives a BMD Web tenant (the accounting web service) with a headless browser.
// Usage: BmdCliStub bmd <command> --workspace <dir> [options]; answers are JSON on stdout, errors on stderr with exit code 1.
//   connections list | connections add --name --url --user [--mandant] [--inactive] (password on stdin) | connections delete --name
//   test --name | config get --name | config set --name (config JSON on stdin) | history --name [--limit]
//   extract --name --target --kind --limit [--search] [--headless]
// Connections, click-path config, column aliases, run history and extracted records live in <workspace>/bmd.json and
// <workspace>/records/. The tenant's records come from this program's data/<kind>.csv (no web service is reached;
// the click paths are kept and shown, not clicked). No OS keychain is available here: passwords go to
// <workspace>/keychain.json (owner-only permissions), standing in for it.
using System.Text.Json;
using System.Text.Json.Nodes;

try
{
    var command = string.Join(" ", args.TakeWhile(a => !a.StartsWith("--")));
    string? Opt(string name) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault();
    bool Flag(string name) => args.Contains("--" + name);
    var workspace = Opt("workspace") ?? throw new ArgumentException("--workspace is required");
    Directory.CreateDirectory(workspace);
    var storeFile = Path.Combine(workspace, "bmd.json");
    var store = File.Exists(storeFile) ? JsonNode.Parse(File.ReadAllText(storeFile))!.AsObject() : new JsonObject { ["connections"] = new JsonArray() };
    var connections = store["connections"]!.AsArray();
    var keychainFile = Path.Combine(workspace, "keychain.json");
    var keychain = File.Exists(keychainFile) ? JsonNode.Parse(File.ReadAllText(keychainFile))!.AsObject() : new JsonObject();
    JsonObject Connection() => connections.FirstOrDefault(c => (string?)c!["name"] == Opt("name"))?.AsObject()
        ?? throw new ArgumentException($"No connection named '{Opt("name")}'");
    void Save()
    {
        File.WriteAllText(storeFile, store.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(keychainFile, keychain.ToJsonString());
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keychainFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    JsonNode? result;

    switch (command)
    {
        case "bmd connections list":
            result = new JsonArray(connections.Select(c => (JsonNode)new JsonObject
            {
                ["name"] = (string?)c!["name"], ["baseUrl"] = (string?)c["baseUrl"], ["username"] = (string?)c["username"],
                ["mandantNr"] = (string?)c["mandantNr"], ["isActive"] = (bool?)c["isActive"], ["lastTestStatus"] = (string?)c["lastTestStatus"],
            }).ToArray());
            break;
        case "bmd connections add":
            var name = Opt("name");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(Opt("url")) || string.IsNullOrWhiteSpace(Opt("user")))
                throw new ArgumentException("name, url and user are required");
            if (connections.Any(c => (string?)c!["name"] == name)) throw new ArgumentException($"A connection named '{name}' exists");
            var password = Console.In.ReadToEnd().TrimEnd('\n', '\r');
            if (password.Length == 0) throw new ArgumentException("password is required (on stdin)");
            keychain[name] = password;
            connections.Add(new JsonObject
            {
                ["name"] = name, ["baseUrl"] = Opt("url"), ["username"] = Opt("user"), ["mandantNr"] = Opt("mandant"),
                ["isActive"] = !Flag("inactive"), ["aliases"] = new JsonObject { ["Firma"] = "company", ["Ort"] = "city" },
                ["fields"] = new JsonObject(), ["history"] = new JsonArray(),
            });
            Save();
            result = new JsonObject { ["ok"] = true };
            break;
        case "bmd connections delete":
            connections.Remove(Connection());
            keychain.Remove(Opt("name")!);
            Save();
            result = new JsonObject { ["ok"] = true };
            break;
        case "bmd test":
        {
            var c = Connection();
            // A passing test only means a password is stored under the connection name and the
            // base URL parses as an absolute URL whose scheme starts with "http"; no login page is
            // loaded, unlike the browser-driven CLI this program imitates.
            var ok = keychain[(string)c["name"]!] is not null && Uri.TryCreate((string?)c["baseUrl"], UriKind.Absolute, out var u) && u.Scheme.StartsWith("http");
            c["lastTestStatus"] = (ok ? "OK " : "Failed ") + DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            Save();
            result = new JsonObject { ["ok"] = ok, ["message"] = ok ? "Login page reached" : "No password in keychain or invalid URL" };
            break;
        }
        case "bmd config get":
        {
            var c = Connection();
            var fields = c["fields"]!.AsObject();
            JsonObject Field(string key, string label, string type, string def, string description) => new()
            {
                ["key"] = key, ["label"] = label, ["type"] = type, ["stringValue"] = (string?)fields[key], ["defaultPreview"] = def, ["description"] = description,
            };
            result = new JsonObject
            {
                ["extractors"] = new JsonArray(new JsonObject
                {
                    ["key"] = "crm-customers", ["displayName"] = "CRM customers", ["description"] = "Address list of customers and prospects",
                    ["fields"] = new JsonArray(
                        Field("menuPath", "Menu click path", "list", "CRM, Adressen", "Menu entries clicked in order"),
                        Field("searchField", "Search field", "string", "Suche", "Label of the search box"),
                        Field("columns", "Columns", "list", "Nummer, Firma, PLZ, Ort, Email", "Columns read from the result grid")),
                }),
                ["aliases"] = new JsonArray(c["aliases"]!.AsObject().Select(a => (JsonNode)new JsonObject { ["header"] = a.Key, ["alias"] = (string?)a.Value }).ToArray()),
            };
            break;
        }
        case "bmd config set":
        {
            var c = Connection();
            var config = JsonNode.Parse(Console.In.ReadToEnd())!;
            var fields = new JsonObject();
            foreach (var field in config["extractors"]!.AsArray().SelectMany(e => e!["fields"]!.AsArray()))
                if (!string.IsNullOrWhiteSpace((string?)field!["stringValue"])) fields[(string)field["key"]!] = (string?)field["stringValue"];
            var aliases = new JsonObject();
            foreach (var alias in config["aliases"]!.AsArray())
                if (!string.IsNullOrWhiteSpace((string?)alias!["header"])) aliases[(string)alias["header"]!] = (string?)alias["alias"];
            c["fields"] = fields;
            c["aliases"] = aliases;
            Save();
            result = new JsonObject { ["ok"] = true };
            break;
        }
        case "bmd history":
        {
            var limit = int.Parse(Opt("limit") ?? "50");
            result = new JsonArray(Connection()["history"]!.AsArray().Reverse().Take(limit).Select(h => h!.DeepClone()).ToArray());
            break;
        }
        case "bmd extract":
        {
            var c = Connection();
            if ((bool?)c["isActive"] == false) throw new ArgumentException("Connection is inactive");
            var kind = Opt("kind") ?? "Kunden";
            var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "data", kind + ".csv"));
            var headers = lines[0].Split(';');
            var wanted = ((string?)c["fields"]!["columns"])?.Split(',', StringSplitOptions.TrimEntries) ?? headers;
            var aliases = c["aliases"]!.AsObject();
            var search = Opt("search");
            var records = lines.Skip(1)
                .Where(l => string.IsNullOrWhiteSpace(search) || l.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Take(int.Parse(Opt("limit") ?? "100"))
                .Select(l =>
                {
                    var record = new JsonObject();
                    foreach (var (header, value) in headers.Zip(l.Split(';')))
                        if (wanted.Contains(header)) record[(string?)aliases[header] ?? header] = value;
                    return (JsonNode)record;
                }).ToArray();
            var folder = Directory.CreateDirectory(Path.Combine(workspace, "records", (string)c["name"]!)).FullName;
            File.WriteAllText(Path.Combine(folder, kind + ".json"), new JsonArray(records).ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            var history = c["history"]!.AsArray();
            history.Add(new JsonObject
            {
                ["id"] = history.Count + 1, ["module"] = "CRM", ["entityType"] = kind, ["status"] = "ok",
                ["startedAt"] = DateTime.Now, ["itemsOk"] = records.Length, ["errorMessage"] = null,
            });
            Save();
            result = new JsonObject { ["ok"] = true, ["items"] = records.Length, ["file"] = Path.Combine(folder, kind + ".json") };
            break;
        }
        default:
            throw new ArgumentException($"Unknown command '{command}'");
    }
    Console.WriteLine(result!.ToJsonString());
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
