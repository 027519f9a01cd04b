using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Replay.Recorder;

/// <summary>
/// The recorder's card, for the recordings the recorder saves and announces
/// by itself: the one it saved, and the one it could not.
/// </summary>
/// <remarks>
/// The card is shown by the running app's window when there is one, and
/// otherwise by a process of its own started from the same executable. What
/// it is to say is written to note.json first, so either finds the whole
/// question. One card at a time: a new question closes the card already
/// showing, while a save that completes fills in the card it put up.
/// </remarks>
internal sealed class NoteCard : IDisposable
{
    /// <summary>
    /// In the WM_APP range, posted with no payload: the running app reads the question from
    /// note.json.
    /// </summary>
    private const uint CardAsk = 0x8053;

    private readonly string exe,
        root;
    /// <summary>
    /// Returns the running app's pid and window; null, or a zero window, when there is none.
    /// </summary>
    private readonly Func<(int Pid, nint Window)?> findReplay;
    private readonly Action<string> log;
    private readonly object gate;
    /// <summary>
    /// The fallback card process; null while the card is shown in-process.
    /// </summary>
    private Process? shown;
    private bool shownInProcess;

    public NoteCard(string exe, string root, Func<(int Pid, nint Window)?> findReplay, Action<string> log)
    {
        this.exe = exe;
        this.root = root;
        this.findReplay = findReplay;
        this.log = log;
        gate = new object();
        // Seeded from the clock so a new recorder's ids differ from the last run's. For example,
        // 1700000123 seconds gives 123. Every Ask increments it.
        id = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 1000000);
    }

    private string NoteFile => Path.Combine(root, "note.json");

    /// <summary>Whether the card the person could be looking at is this process's.</summary>
    public bool Owns(int pid)
    {
        lock (gate)
        {
            try
            {
                return shown is { HasExited: false } && shown.Id == pid;
            }
            catch (InvalidOperationException) // never started
            {
                return false;
            }
        }
    }

    public void Renew() { }

    /// <summary>Puts up the card for a save still under way; Saved fills in where it went.</summary>
    /// <returns>Whether a card is showing.</returns>
    public bool Saving() => Ask("saved", "", "", false);

    /// <summary>Says where a save came to, in the card already up for it when there is one.</summary>
    public bool Saved(string path)
    {
        lock (gate)
        {
            // Same card, same id: the file now carries the path, and the app is poked to read it
            // again.
            if (shownInProcess && asked.Mode == "saved")
            {
                asked = ("saved", path, "", false);
                var written = Write();
                if (findReplay() is { Window: not 0 } found)
                    PostMessageW(found.Window, CardAsk, 0, 0);
                return written;
            }
            // The person has already closed the card for this save.
            if (shown is { HasExited: true } && asked.Mode == "saved")
                return true;
            // The fallback card is still up, and the rewritten file is all that brings it the
            // path.
            if (shown is not null && asked.Mode == "saved")
            {
                asked = ("saved", path, "", false);
                return Write();
            }
        }
        return Ask("saved", path, "", false);
    }

    public bool Text(string text, bool warning) => Ask("text", "", text, warning);

    private bool Ask(string mode, string path, string text, bool warning)
    {
        lock (gate)
        {
            if (disposed)
                return false;
            // The running app is looked for while the card of its own is still known, so that
            // card, dying below, is not taken for it.
            var app = findReplay();
            // One card at a time: a card of its own already showing goes
            // first.
            Kill(shown);
            shown = null;
            shownInProcess = false;
            id++;
            // Written before either card is told, so the question it finds
            // is the one asked: the running app reads the file when the
            // message reaches it, and the process started here is also
            // handed it at startup.
            asked = (mode, path, text, warning);
            Write();
            // A successful post only means the message was queued, not that the card appeared.
            if (app is { Window: not 0 } found && PostMessageW(found.Window, CardAsk, 0, 0))
            {
                shownInProcess = true;
                log($"note card: {mode} shown (in-process), pid {found.Pid}");
                return true;
            }
            shown = Start();
            log($"note card: {mode} shown (fallback), pid {shown?.Id}");
            return shown is not null;
        }
    }

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint wp, nint lp);

    private int id;

    private (string Mode, string Path, string Text, bool Warning) asked;

    private bool Write()
    {
        try
        {
            var json =
                "{\"id\":"
                + id
                + ",\"mode\":"
                + Json(asked.Mode)
                + ",\"path\":"
                + Json(asked.Path)
                + ",\"text\":"
                + Json(asked.Text)
                + ",\"warn\":"
                + (asked.Warning ? "true" : "false")
                + "}";
            // Written beside note.json and moved over it, so a reader never sees a half-written
            // file.
            var tmp = NoteFile + ".part";
            File.WriteAllText(tmp, json);
            File.Move(tmp, NoteFile, true);
            return true;
        }
        catch (Exception e)
        {
            log("note card: not told: " + e.Message);
            return false;
        }
    }

    /// <summary>A JSON string literal.</summary>
    private static string Json(string s) => RecorderApp.Json(s);

    private Process? Start()
    {
        try
        {
            var info = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
                Environment =
                {
                    ["REPLAY_NOTE"] = asked.Mode,
                    ["REPLAY_NOTE_PATH"] = asked.Path,
                    ["REPLAY_NOTE_TEXT"] = asked.Text,
                    ["REPLAY_ROOT"] = root,
                    ["MBUI_WINDOW"] = "note",
                    ["MBUI_NO_VIDEO_GPU"] = "1",
                },
            };
            info.Environment["REPLAY_NOTE_WARN"] = asked.Warning ? "1" : "0";
            // Removed from what the child inherits from this process's environment.
            info.Environment.Remove("REPLAY_TRAY");
            info.Environment.Remove("REPLAY_RESIDENT");
            info.Environment.Remove("REPLAY_HIDDEN");
            var process = Process.Start(info);
            ScreenReplay.ChildJob.Attach(process!);
            return process;
        }
        catch (Exception e)
        {
            log("note card: not started: " + e.Message);
            return null;
        }
    }

    private bool disposed;

    /// <summary>
    /// Disposes p even when it had exited or the kill failed.
    /// </summary>
    private static void Kill(Process? p)
    {
        try
        {
            // Kill the process, not WM_CLOSE it: this runs under the lock,
            // which is when the card is least able to answer a message.
            if (p is { HasExited: false })
                p.Kill();
        }
        catch (Exception) { }
        p?.Dispose();
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            Kill(shown);
            shown = null;
            shownInProcess = false;
        }
    }
}
