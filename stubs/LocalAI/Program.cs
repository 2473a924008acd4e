// Stand-in for an Ollama-style local AI server, the host that the card creator's LocalAI.cs asks on
// http://localhost:11434. It serves GET /api/tags (the models it has) and POST /api/chat (one answer, not
// streamed). A card line is read literally through the rules engine's CardAI.QuickLine and the reading is
// returned as JSON in message.content; a line it can't read gives an empty reading. Other questions (the
// reading of kanji) get the asked form with empty values, so the game keeps what it knows.
// Run: dotnet run --project stubs/LocalAI -- [--port N] [--model NAME]...   (env LOCALAI_PORT, LOCALAI_MODELS)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Melranex;

static class Program
{
    const string CardPrefix = "カードテキスト：";

    static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        int port = int.TryParse(Environment.GetEnvironmentVariable("LOCALAI_PORT"), out int ep) ? ep : 11434;
        var models = (Environment.GetEnvironmentVariable("LOCALAI_MODELS") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port" && int.TryParse(args[i + 1], out int p)) port = p;
            if (args[i] == "--model") models.Add(args[i + 1]);
        }
        // The game's default model (LocalAI.Model) when none is named.
        if (models.Count == 0) models.Add("qwen2.5:7b");

        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Prefixes.Add($"http://localhost:{port}/");
        try { http.Start(); }
        catch (Exception e) { Console.Error.WriteLine($"LocalAI: cannot listen on port {port}: {e.Message}"); return 1; }
        Console.WriteLine($"LocalAI stand-in listening on http://127.0.0.1:{port}/ (models: {string.Join(", ", models)})");
        while (true)
        {
            var ctx = http.GetContext();
            try { Serve(ctx, models); }
            catch (Exception e)
            {
                Console.Error.WriteLine("LocalAI: " + e.Message);
                Reply(ctx, 500, new Dictionary<string, object> { ["error"] = e.Message });
            }
        }
    }

    static void Serve(HttpListenerContext ctx, List<string> models)
    {
        string path = ctx.Request.Url.AbsolutePath;
        Console.Error.WriteLine($"LocalAI: {ctx.Request.HttpMethod} {path}");
        if (ctx.Request.HttpMethod == "GET" && path == "/api/tags")
        {
            Reply(ctx, 200, new Dictionary<string, object>
            {
                ["models"] = models.Select(m => (object)new Dictionary<string, object> { ["name"] = m, ["model"] = m }).ToList(),
            });
            return;
        }
        if (ctx.Request.HttpMethod != "POST" || path != "/api/chat")
        {
            Reply(ctx, 404, new Dictionary<string, object> { ["error"] = "not found" });
            return;
        }
        string body;
        using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
        var req = (Dictionary<string, object>)Json.Parse(body);
        string model = req.TryGetValue("model", out object mv) ? mv as string : null;
        // A model that isn't served is a 404, which LocalAI reports as a missing model.
        if (!models.Contains(model))
        {
            Reply(ctx, 404, new Dictionary<string, object> { ["error"] = $"model \"{model}\" not found" });
            return;
        }
        string user = ((req.TryGetValue("messages", out object ms) ? ms as List<object> : null) ?? new List<object>())
            .OfType<Dictionary<string, object>>()
            .LastOrDefault(m => m.TryGetValue("role", out object role) && role as string == "user")?["content"] as string ?? "";
        object answer = user.StartsWith(CardPrefix)
            ? ReadCardLine(user.Substring(CardPrefix.Length).Trim())
            : EmptyOf(req.TryGetValue("format", out object f) ? f as Dictionary<string, object> : null);
        Reply(ctx, 200, new Dictionary<string, object>
        {
            ["model"] = model,
            ["created_at"] = DateTime.UtcNow.ToString("o"),
            ["message"] = new Dictionary<string, object> { ["role"] = "assistant", ["content"] = Json.Write(answer) },
            ["done"] = true,
        });
    }

    // The card settings the line says, read literally; an unreadable line says nothing.
    static Dictionary<string, object> ReadCardLine(string line)
    {
        return CardAI.QuickLine(line) ?? new Dictionary<string, object>
        {
            ["keywords"] = new List<object>(), ["powerAttacker"] = 0.0, ["flags"] = new List<object>(),
            ["statics"] = new List<object>(), ["autos"] = new List<object>(),
        };
    }

    // An object of the asked form (a JSON schema) whose required properties are empty.
    static object EmptyOf(Dictionary<string, object> schema)
    {
        string type = schema != null && schema.TryGetValue("type", out object t) ? t as string : "object";
        switch (type)
        {
            case "string": return "";
            case "array": return new List<object>();
            case "number": case "integer": return 0.0;
            case "boolean": return false;
        }
        var o = new Dictionary<string, object>();
        var props = schema != null && schema.TryGetValue("properties", out object p) ? p as Dictionary<string, object> : null;
        var required = schema != null && schema.TryGetValue("required", out object r) ? (r as List<object>)?.OfType<string>() : null;
        foreach (string k in required ?? Enumerable.Empty<string>())
            o[k] = EmptyOf(props != null && props.TryGetValue(k, out object ps) ? ps as Dictionary<string, object> : null);
        return o;
    }

    static void Reply(HttpListenerContext ctx, int status, object json)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(json));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}
