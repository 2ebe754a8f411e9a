using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MinecraftOverlayApp;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// One class, so the tests run one at a time: they share STATS_API_URL, HOME's game log and the
/// working folder.
/// </summary>
public class JobTests
{
    const string Chat = "[10:00:00] [Render thread/INFO]: [CHAT] ";

    [Fact]
    public void OverlayListsJoiningPlayersOverTheBarAndNickedOnes()
    {
        using (StartStub("{Fresh:{finalKills:12,finalDeaths:0,wins:0}, Veteran:{finalKills:4000,finalDeaths:1600,wins:2600}, Casual:{finalKills:45,finalDeaths:30,wins:20}}"))
        {
            Form form = StartOverlay(Chat + "? Veteran has joined the game!\n");
            // Slow's lookup goes to a socket that is closed only after more lines are written; the
            // game has rewritten the log shorter than the position read so far.
            string stub = Environment.GetEnvironmentVariable("STATS_API_URL");
            // Port 0 lets the system pick a free port; the listener accepts the connection but
            // never answers, so Slow's lookup stays pending.
            var held = new TcpListener(IPAddress.Loopback, 0);
            held.Start();
            Environment.SetEnvironmentVariable("STATS_API_URL", "http://" + held.LocalEndpoint);
            File.WriteAllText(LogPath, Chat + "? Slow has joined the game!\n");
            var lookup = held.AcceptSocketAsync();
            Assert.True(lookup.Wait(10000), "Slow was not looked up");
            Environment.SetEnvironmentVariable("STATS_API_URL", stub);
            AppendToLog(Chat + "Join us at discord.com, Fresh\n" + Chat + "Click here, Fresh\n" + Chat + "Fresh: gg, wp\n" +
                        Chat + "? Fresh has joined the game!\n" + Chat + "? Casual has joined the game!\n" + Chat + "Veteran, Nobody\n");
            // Closing the held socket ends Slow's lookup without a reply, which the expected text
            // shows as "Slow is nicked!".
            lookup.Result.Close();
            held.Stop();

            Label label = WaitForLabel(form, l => l.Text.Contains("Nobody"), 10);
            // Veteran is 4000 / 1600 = 2.50, and Fresh, with no final deaths, shows its 12 final
            // kills. Casual (45 / 30 = 1.50, 20 wins) must not appear, and Nobody, absent from the
            // players file, gets a 404.
            Assert.Equal("Slow is nicked!\n\nFresh - FKDR: 12.00, Wins: 0\n\nVeteran - FKDR: 2.50, Wins: 2600\n\nNobody is nicked!\n\n", label.Text);
            Assert.Equal(System.Drawing.Color.Red, label.ForeColor);
        }
    }

    [Fact]
    public void OverlayClearsFifteenSecondsAfterTheLastEntry()
    {
        using (StartStub("{Veteran:{finalKills:4000,finalDeaths:1600,wins:2600}}"))
        {
            Form form = StartOverlay("");
            AppendToLog(Chat + "? Veteran has joined the game!\n");
            // The first entry is only a start signal; the timing below is measured from the second
            // one.
            WaitForLabel(form, l => l.Text != "", 10);
            Thread.Sleep(5000);
            AppendToLog(Chat + "? Veteran has joined the game!\n");
            // More than 40 characters means the second entry has been shown, so the stopwatch
            // starts from the last entry.
            WaitForLabel(form, l => l.Text.Length > 40, 10);
            var shown = Stopwatch.StartNew();

            WaitForLabel(form, l => l.Text == "", 20);
            // A window of 14 to 17 seconds allows for the 100 ms polling and UI latency around the
            // expected 15.
            Assert.InRange(shown.Elapsed.TotalSeconds, 14, 17);
        }
    }

    [Theory]
    [InlineData("{testPlayer:{rankLevel:12,kills:340,deaths:120,finalKills:150,finalDeaths:40,wins:410}}",
                "^Player Stats: \nFKDR: 1\\.3\nKills: 340\nFinal Kills: 150\nWins: 410\nDeaths: 120\nLevel: 12\n\n$")]
    [InlineData("{testPlayer:{rankLevel:12,finalKills:10,wins:1}}", "\nFKDR: 0\\.0\nKills: 0\nFinal Kills: 10\n")]
    [InlineData("{testPlayer:{rankLevel:0,kills:5,deaths:2,finalKills:10,finalDeaths:3,wins:1}}", "^Player is nicked\\.\n$")]
    [InlineData("{}", "^Error fetching stats for testPlayer: .+\nError: .+\n$")]
    public void ConsoleRoutineLogsTestPlayer(string players, string expectedLog)
    {
        // A fresh temporary working folder keeps each case's player_stats_log.txt separate from
        // earlier runs.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string previousFolder = Environment.CurrentDirectory;
        Directory.CreateDirectory(folder);
        Environment.CurrentDirectory = folder;
        try
        {
            using (StartStub(players))
            {
                typeof(PlayerStats).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            Assert.Matches(expectedLog, File.ReadAllText(Path.Combine(folder, "player_stats_log.txt")));
        }
        finally
        {
            Environment.CurrentDirectory = previousFolder;
        }
    }

    static IDisposable StartStub(string players)
    {
        // Binding to port 0 and stopping at once yields a port number that StatsServer.Start then
        // binds.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("STATS_API_URL", $"http://127.0.0.1:{port}");
        return StatsServer.Start(port, JObject.Parse(players));
    }

    // The same path that MainForm builds from the user profile.
    static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\Roaming\.minecraft\logs\latest.log");

    static void AppendToLog(string lines) => File.AppendAllText(LogPath, lines);

    // Mono posts every await's continuation to the thread of the first control, so all forms share one UI thread.
    static readonly Control UiThread = StartUiThread();

    static Control StartUiThread()
    {
        Control ui = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new Control();
            ui.CreateControl();
            // The handle exists at this point, so Invoke on this control can reach the thread once
            // ready is set.
            ready.Set();
            Application.Run();
        });
        // WinForms controls need a single-threaded apartment; IsBackground lets the test process
        // exit while Application.Run still loops.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        return ui;
    }

    static Form StartOverlay(string existingLog)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
        File.WriteAllText(LogPath, existingLog);
        return (Form)UiThread.Invoke(new Func<Form>(() =>
        {
            var form = new MainForm();
            form.Show();
            return form;
        }));
    }

    static Label WaitForLabel(Form form, Func<Label, bool> done, int seconds)
    {
        var label = (Label)form.Controls[0];
        var waited = Stopwatch.StartNew();
        // The predicate is evaluated on the UI thread through Invoke, polling every 100 ms. On
        // timeout, the assertion message includes the label's current text.
        while (!(bool)form.Invoke(new Func<bool>(() => done(label))))
        {
            Assert.True(waited.Elapsed.TotalSeconds < seconds, "label still reads: " + form.Invoke(new Func<string>(() => label.Text)));
            Thread.Sleep(100);
        }
        return label;
    }
}
