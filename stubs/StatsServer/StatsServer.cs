// Stand-in for the game network's stats server, which can't be reached from here: it answers the
// two profile requests that the overlay and the console routine make, from numbers kept in a
// players file. Not the real service.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>
/// Serves GET /api/profile/{name} and GET /api/profile/{name}/leaderboard on 127.0.0.1; a name
/// that the players file doesn't hold gets a 404.
/// </summary>
public static class StatsServer
{
    static void Main(string[] args)
    {
        Start(int.Parse(args[0]), JObject.Parse(File.ReadAllText(args[1])));
        Console.WriteLine($"Stats stand-in listening on http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    // Players: { "Name": { "rankLevel": n (optional), "kills", "deaths", "finalKills", "finalDeaths", "wins" } }
    public static HttpListener Start(int port, JObject players)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context, players);
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext context, JObject players)
    {
        // Segments: api, profile, {name}[, leaderboard]
        string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
        var player = parts.Length >= 3 && parts[0] == "api" && parts[1] == "profile" ? players[Uri.UnescapeDataString(parts[2])] as JObject : null;
        bool leaderboard = parts.Length == 4 && parts[3] == "leaderboard";
        if (player == null || parts.Length != (leaderboard ? 4 : 3))
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }

        var body = new JObject();
        if (leaderboard)
        {
            body["Final kills"] = Section(player["finalKills"]);
            body["Final deaths"] = Section(player["finalDeaths"]);
            body["Wins"] = Section(player["wins"]);
        }
        else
        {
            if (player["rankLevel"] != null)
                body["rank"] = new JObject { ["level"] = player["rankLevel"] };
            body["Kills"] = Section(player["kills"]);
            body["Final kills"] = Section(player["finalKills"]);
            body["Wins"] = Section(player["wins"]);
            body["Deaths"] = Section(player["deaths"]);
        }

        byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    // A stat missing from the players file gets no entries.
    static JObject Section(JToken value) => new JObject { ["entries"] = value == null ? new JArray() : new JArray(new JObject { ["value"] = value }) };
}
