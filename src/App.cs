/*
 * Looks up one player's profile on a stats web service and appends a readable summary to a text
 * log. Main fetches the profile through GetPlayerStats, which turns the JSON into a nicked flag,
 * the parsed object and a rank level, and then passes that tuple to LogPlayerStats. For players
 * who aren't nicked, StatsRetriever reads the first leaderboard entry of four stat categories into
 * a PlayerStats, and FKDR is derived from those counts. Errors are also printed and appended to
 * the same log file as the stats.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

class Program
{
    // Shared HttpClient instance
    private static readonly HttpClient _httpClient = new HttpClient();

    static async Task Main(string[] args)
    {
        string playerName = "testPlayer"; // Test player name
        // The path is relative, so the log is written to the process's working directory, and each
        // run appends to it rather than overwriting it.
        string logFilePath = "player_stats_log.txt"; // Define log file path

        try
        {
            // Fetch player stats
            var playerStats = await GetPlayerStats(playerName);
            LogPlayerStats(playerStats, logFilePath); // Log player stats
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: {ex.Message}");
            File.AppendAllText(logFilePath, $"Error: {ex.Message}\n"); // Log errors
        }
    }

    // Method to fetch player stats
    private static async Task<(bool isNicked, JObject data, int level)> GetPlayerStats(string username)
    {
        try
        {
            // STATS_API_URL overrides the service root when it is set; otherwise the default host
            // is used.
            string baseUrl = Environment.GetEnvironmentVariable("STATS_API_URL") ?? "https://stats.jartexnetwork.com";
            string url = $"{baseUrl}/api/profile/{username}";
            string jsonResponse = await _httpClient.GetStringAsync(url);
            JObject data = JObject.Parse(jsonResponse);

            // Chained check for 'rank' and 'level'
            bool isNicked = data["rank"] == null || data["rank"]?["level"]?.ToString() == "0";
            // Level falls back to 0 when rank or level is absent, which matches the nicked test
            // above: a profile with rank level 3 gives isNicked false and level 3. A level that
            // isn't an integer makes Value<int> throw, and the catch below handles it.
            int level = data["rank"]?["level"]?.Value<int>() ?? 0;

            return (isNicked, data, level);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error fetching stats for {username}: {ex.Message}");
            File.AppendAllText("player_stats_log.txt", $"Error fetching stats for {username}: {ex.Message}\n");
            // The error is logged here and then rethrown, so Main's handler prints it and appends
            // it a second time.
            throw;
        }
    }

    // Method to log player stats
    private static void LogPlayerStats((bool isNicked, JObject data, int level) playerStats, string logFilePath)
    {
        try
        {
            // Nicked players get a single line, and their stats are not parsed.
            if (playerStats.isNicked)
            {
                File.AppendAllText(logFilePath, "Player is nicked.\n");
            }
            else
            {
                PlayerStats stats = StatsRetriever.RetrieveStats(playerStats.data);

                // Build log content
                string logContent = "Player Stats: \n" +
                                    $"FKDR: {stats.FKDR:F1}\n" +
                                    $"Kills: {stats.Kills}\n" +
                                    $"Final Kills: {stats.FinalKills}\n" +
                                    $"Wins: {stats.Wins}\n" +
                                    $"Deaths: {stats.Deaths}\n" +
                                    $"Level: {playerStats.level}\n\n";

                // Log the content to the file
                File.AppendAllText(logFilePath, logContent);
            }
        }
        catch (Exception ex)
        {
            // Parse failures from StatsRetriever, such as int.Parse on a non-numeric value, end up
            // here and are not rethrown, so Main finishes normally.
            Console.WriteLine($"Error logging player stats: {ex.Message}");
            File.AppendAllText(logFilePath, $"Error logging player stats: {ex.Message}\n");
        }
    }
}

public class PlayerStats
{
    public int Kills { get; set; }
    public int FinalKills { get; set; }
    public int Wins { get; set; }
    public int Deaths { get; set; }

    /// <summary>
    /// Final kills are divided by total deaths, so 12 final kills over 4 deaths gives 3.0. With no
    /// deaths the result is 0 instead of a division by zero.
    /// </summary>
    public double FKDR => Deaths > 0 ? (double)FinalKills / Deaths : 0;
}

public class StatsRetriever
{
    /// <summary>
    /// Each of the four categories is read the same way: the category's entries array, its first
    /// element, and that element's value parsed as an int. A missing category or entries array
    /// leaves the property at 0, and a missing value sets 0. A value that isn't an integer string
    /// makes int.Parse throw to the caller.
    /// </summary>
    public static PlayerStats RetrieveStats(JObject data)
    {
        PlayerStats playerStats = new PlayerStats();

        if (data["Kills"] != null && data["Kills"]["entries"] != null)
        {
            var killsData = data["Kills"]?["entries"]?.First;
            playerStats.Kills = killsData != null && killsData["value"] != null ? int.Parse(killsData["value"].ToString()) : 0;
        }

        if (data["Final kills"] != null && data["Final kills"]["entries"] != null)
        {
            var finalKillsData = data["Final kills"]?["entries"]?.First;
            playerStats.FinalKills = finalKillsData != null && finalKillsData["value"] != null ? int.Parse(finalKillsData["value"].ToString()) : 0;
        }

        if (data["Wins"] != null && data["Wins"]["entries"] != null)
        {
            var winsData = data["Wins"]?["entries"]?.First;
            playerStats.Wins = winsData != null && winsData["value"] != null ? int.Parse(winsData["value"].ToString()) : 0;
        }

        if (data["Deaths"] != null && data["Deaths"]["entries"] != null)
        {
            var deathsData = data["Deaths"]?["entries"]?.First;
            playerStats.Deaths = deathsData != null && deathsData["value"] != null ? int.Parse(deathsData["value"].ToString()) : 0;
        }

        return playerStats;
    }
}
