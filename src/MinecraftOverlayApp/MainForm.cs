/*
 * Runs a borderless, always-on-top overlay that watches the game's chat log and shows bedwars
 * stats for players named in it. StartMonitoring polls the log once a second, strips each new
 * line's prefix, and pulls usernames from join messages or comma-separated player lists. Each name
 * goes through HandleUsername, which queries the stats service and appends a line to the shared
 * label text. It does this when the lookup failed, marking the player as nicked, or when FKDR or
 * wins are high. Every addition restarts a 15-second timer whose tick clears the label and the
 * accumulated text.
 */
namespace MinecraftOverlayApp
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Newtonsoft.Json.Linq;
    using System.Drawing;
    using System.Timers;

    public class MainForm : Form
    {
        private string LogFilePath;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Byte offset in the log up to which lines have been processed. It starts at the file's
        /// length, so only lines written after launch are read.
        /// </summary>
        private long _filePosition;
        private System.Windows.Forms.Timer _timer; // Explicitly use Windows.Forms.Timer
        /// <summary>
        /// Text accumulated across display calls. The label shows all of it, and the timer tick
        /// resets both.
        /// </summary>
        private string _currentPlayerDisplayText = "";

        public MainForm()
        {
            // This call must run first because it creates _playerStatusLabel, which the lines
            // below style. Its 300x100 ClientSize is then replaced by the 350x300 size set here.
            InitializeComponent();

            this.Text = "Minecraft Overlay";
            this.FormBorderStyle = FormBorderStyle.None;
            this.TopMost = true;
            this.ShowInTaskbar = false;

            // Set initial size and position
            this.Width = 350;
            this.Height = 300;
            this.StartPosition = FormStartPosition.Manual;
            // The form is pinned 10 px from the top and right of the working area; on a working
            // area 1920 px wide, x is 1920 - 350 - 10 = 1560.
            this.Location = new Point(Screen.PrimaryScreen.WorkingArea.Width - this.Width - 10, 10);

            this.BackColor = Color.Black;
            // With the transparency key equal to the background, black areas are not drawn, so
            // only the label text shows over the game.
            this.TransparencyKey = Color.Black;

            _httpClient = new HttpClient();
            _filePosition = 0;

            _playerStatusLabel.ForeColor = Color.White;
            _playerStatusLabel.BackColor = Color.Transparent;
            _playerStatusLabel.Font = new Font("Arial", 12, FontStyle.Bold);

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 15000; // 15 seconds
            // Fires 15 s after the last Stop/Start pair in the display methods, then stops itself
            // until the next player is shown.
            _timer.Tick += (s, e) =>
            {
                _playerStatusLabel.Invoke(new MethodInvoker(() =>
                {
                    _playerStatusLabel.Text = string.Empty; // Clear the label text
                    _currentPlayerDisplayText = ""; // Clear the stored display text
                }));
                _timer.Stop();
            };
            // LogFilePath must be set before monitoring starts, because StartMonitoring checks it
            // straight away.
            SetDynamicLogFilePath();

            // Start the file monitoring
            StartMonitoring();
        }

        // Set dynamic log file path
        private void SetDynamicLogFilePath()
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            LogFilePath = Path.Combine(userProfile, @"AppData\Roaming\.minecraft\logs\latest.log");
        }

        // Monitor the log file for usernames
        private async void StartMonitoring()
        {
            try
            {
                // A missing log ends monitoring for good; nothing retries later.
                if (!File.Exists(LogFilePath))
                {
                    Console.WriteLine($"Log file not found at {LogFilePath}");
                    return;
                }

                using (FileStream fs = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(fs))
                {
                    // Starting at the current end skips history: with a 40,000-byte log at launch,
                    // only bytes from offset 40,000 on are examined.
                    _filePosition = fs.Length;

                    while (true)
                    {
                        // The stream is opened with FileShare.ReadWrite so the game can keep
                        // writing while it is read; only growth past the saved position triggers a
                        // read. A log rewritten shorter than that position is read from its start.
                        if (fs.Length < _filePosition)
                            _filePosition = 0;
                        if (fs.Length > _filePosition)
                        {
                            reader.BaseStream.Seek(_filePosition, SeekOrigin.Begin);

                            // Splitting on '\n' alone leaves a trailing '\r' on CRLF line endings;
                            // the list regex's \s*$ and the Trim calls in the extractors absorb
                            // it.
                            string[] lines = reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                            foreach (string line in lines)
                            {
                                string cleanedLine = RemoveTimestampAndInfo(line);

                                if (IsUnwantedLine(cleanedLine))
                                    continue;

                                if (cleanedLine.Contains("has joined the game!"))
                                {
                                    string[] usernames = ExtractUsernamesFromJoinMessages(cleanedLine);
                                    foreach (var username in usernames)
                                    {
                                        // Names are looked up one at a time, so a long list delays
                                        // the next poll by the sum of the request times.
                                        await HandleUsername(username);
                                    }
                                }

                                // A line made only of comma-separated names is treated as a
                                // player list, so each piece is looked up as a name.
                                if (Regex.IsMatch(cleanedLine, @"^\w+(\s*,\s*\w+)+\s*$"))
                                {
                                    // At least two names are required, so a lone word isn't
                                    // treated as a list. Words joined by spaces, as in "Steve
                                    // Alex, Bob", fail the match.
                                    string[] usernames = ExtractUsernamesFromCommaSeparatedList(cleanedLine);
                                    foreach (var username in usernames)
                                    {
                                        await HandleUsername(username);
                                    }
                                }
                            }

                            // The position is where the read ended, so lines written during the
                            // lookups are read on the next poll.
                            _filePosition = fs.Position;
                        }

                        // Polls once a second; the await yields between checks instead of
                        // blocking.
                        await Task.Delay(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that reaches here, including a failed read, ends the loop, and
                // monitoring does not restart.
                Console.WriteLine("Error occurred: " + ex.Message);
            }
        }

        private string RemoveTimestampAndInfo(string line)
        {
            // Strips a prefix such as "[12:00:01] [Render thread/INFO]: [CHAT] ", so "...[CHAT]
            // Steve, Alex" becomes "Steve, Alex". The second bracket group is greedy and ends at
            // the line's last ']'. Lines without this prefix come back unchanged.
            string timestampPattern = @"^\[\d{2}:\d{2}:\d{2}\] \[.*\]: \[.*\]\s*";
            return Regex.Replace(line, timestampPattern, string.Empty);
        }

        private bool IsUnwantedLine(string line)
        {
            // Lines containing those link texts are skipped, as are lines that the prefix strip
            // left empty.
            return line.Contains("discord.com") || line.Contains("Click here") || string.IsNullOrEmpty(line);
        }

        private string[] ExtractUsernamesFromJoinMessages(string line)
        {
            try
            {
                // Each name must follow "? " and consist of word characters, so "? Steve has
                // joined the game!" yields Steve. Several join messages on one line each give a
                // name.
                string pattern = @"\? (\w+)\s+has\s+joined\s+the\s+game!";
                var matches = Regex.Matches(line, pattern);

                return matches.Cast<Match>()
                             .Select(match => match.Groups[1].Value.Trim())
                             .Where(username => !string.IsNullOrEmpty(username))
                             .ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting usernames from join message: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        private string[] ExtractUsernamesFromCommaSeparatedList(string line)
        {
            try
            {
                // The caller's regex has already limited the line to word-character names and
                // commas, so "Steve, Alex ,Bob" gives Steve, Alex and Bob.
                return line.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(username => username.Trim())
                           .Where(username => !string.IsNullOrEmpty(username))
                           .ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting usernames from comma-separated list: {ex.Message}");
                return Array.Empty<string>();
            }
        }
        private async Task HandleUsername(string username)
        {
            try
            {
                var playerStats = await GetPlayerStatsFromApi(username);

                // (-1, -1) is the failure result of GetPlayerStatsFromApi, so any failed lookup is
                // shown as a nicked player. That includes a network error, a bad response or an
                // unparsable number.
                if (playerStats.fkdr == -1 && playerStats.wins == -1)
                {
                    DisplayNickedPlayer(username);
                    return;
                }

                // Players below both thresholds are not shown: FKDR 3.2 with 2,500 wins is shown,
                // but FKDR 4.9 with 1,999 wins is not.
                if (playerStats.fkdr >= 5.0 || playerStats.wins >= 2000)
                {
                    DisplayPlayerStats(username, playerStats.fkdr, playerStats.wins);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling username {username}: {ex.Message}");
            }
        }

        private async Task<(double fkdr, int wins)> GetPlayerStatsFromApi(string username)
        {
            try
            {
                string baseUrl = Environment.GetEnvironmentVariable("STATS_API_URL") ?? "https://stats.jartexnetwork.com";
                // The name is escaped for the path, and the query asks for all-time bedwars totals
                // across all modes.
                string url = $"{baseUrl}/api/profile/{Uri.EscapeDataString(username)}/leaderboard?type=bedwars&interval=TOTAL&mode=ALL_MODES";
                string jsonResponse = await _httpClient.GetStringAsync(url);
                JObject data = JObject.Parse(jsonResponse);

                int finalKills = 0, finalDeaths = 0, wins = 0;

                var statsKeys = new[] { "Final kills", "Final deaths", "Wins" };

                foreach (var key in statsKeys)
                {
                    // A category that is missing, isn't an array or is empty keeps its zero.
                    var entries = data[key]?["entries"] as JArray;
                    if (entries != null && entries.Count > 0)
                    {
                        string rawValue = entries[0]["value"]?.ToString();
                        if (rawValue == null)
                            continue;

                        int value = int.Parse(rawValue);
                        switch (key)
                        {
                            case "Final kills":
                                finalKills = value;
                                break;
                            case "Final deaths":
                                finalDeaths = value;
                                break;
                            case "Wins":
                                wins = value;
                                break;
                        }
                    }
                }

                // With no final deaths the ratio is the kill count itself, so 7 kills and 0 deaths
                // gives 7.0, while 30 over 4 gives 7.5.
                double fkdr = finalDeaths == 0 ? finalKills : (double)finalKills / finalDeaths;
                return (fkdr, wins);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching stats for {username}: {ex.Message}");
                return (-1.0, -1);
            }
        }

        private void DisplayNickedPlayer(string username)
        {
            _playerStatusLabel.Invoke(new MethodInvoker(() =>
            {
                _currentPlayerDisplayText += $"{username} is nicked!\n\n";
                // ForeColor applies to the whole label, so the most recent call colours every
                // accumulated line, red here and white for stats.
                _playerStatusLabel.ForeColor = Color.Red; // Nicked players in red
                _playerStatusLabel.Text = _currentPlayerDisplayText;

            }));
            // Stopping before starting restarts the 15-second countdown, so the label clears 15 s
            // after the last addition.
            _timer.Stop();
            _timer.Start();
        }

        private void DisplayPlayerStats(string username, double fkdr, int wins)
        {
            _playerStatusLabel.Invoke(new MethodInvoker(() =>
            {
                _currentPlayerDisplayText += $"{username} - FKDR: {fkdr:F2}, Wins: {wins}\n\n";
                _playerStatusLabel.ForeColor = Color.White; // Regular players in white
                _playerStatusLabel.Text = _currentPlayerDisplayText;
            }));
            _timer.Stop();
            _timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _playerStatusLabel = new Label();
            SuspendLayout();
            // 
            // _playerStatusLabel
            // 
            _playerStatusLabel.AutoSize = true;
            _playerStatusLabel.Location = new Point(10, 10);
            _playerStatusLabel.Name = "_playerStatusLabel";
            _playerStatusLabel.Size = new Size(95, 20);
            _playerStatusLabel.TabIndex = 0;
            // 
            // MainForm
            // 
            ClientSize = new Size(300, 100);
            Controls.Add(_playerStatusLabel);
            Name = "MainForm";
            Text = "Minecraft Overlay";
            ResumeLayout(false);
            PerformLayout();
        }

        private Label _playerStatusLabel;
        private System.ComponentModel.IContainer components = null;
    }
}
