/*
 * Runs the built recorder as its own process to check that --quit removes a stale request. Checks
 * that RecorderApp.Json produces quoted JSON strings that System.Text.Json parses back to the same
 * text. Checks the sequence of note.json contents that NoteCard writes when it has neither a
 * viewer nor a card program to start.
 */
using System.Diagnostics;

namespace Replay.Recorder.Tests;

public class ProgramTests
{
    [Fact]
    public void QuitWithNoRecorderRunningRemovesAStaleRequest()
    {
        var root = Directory.CreateTempSubdirectory("replay-quit").FullName;
        var request = Path.Combine(root, "quit.request");
        File.WriteAllText(request, "quit");
        // As its users run it: the built program, with its root from REPLAY_ROOT.
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Replay.Recorder.dll"), "--quit" },
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        // REPLAY_ROOT points the child at the temp root, so the quit.request written above is the
        // one it must find and remove.
        info.Environment["REPLAY_ROOT"] = root;
        using var process = Process.Start(info)!;
        // Standard error is read to the end before waiting, so a full pipe cannot hold the child
        // up. Its text becomes the failure message if the exit code is not 0.
        var errors = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(30_000));
        Assert.True(process.ExitCode == 0, errors);
        Assert.False(File.Exists(request));
        // --quit asks nobody to open a window.
        Assert.False(File.Exists(Path.Combine(root, "open.request")));
    }

    [Theory]
    [InlineData("plain", "\"plain\"")]
    [InlineData("C:\\Videos\\a \"b\".mp4", "\"C:\\\\Videos\\\\a \\\"b\\\".mp4\"")]
    [InlineData("line\nnext\r\tend", "\"line\\nnext\\r\\tend\"")]
    [InlineData("\b\f\u0001\u001f", "\"\\b\\f\\u0001\\u001f\"")]
    [InlineData("回放 ✓ /", "\"回放 ✓ /\"")]
    [InlineData("", "\"\"")]
    public void JsonQuotesAndEscapes(string text, string expected)
    {
        var json = RecorderApp.Json(text);
        Assert.Equal(expected, json);
        // Parsing the output proves it is valid JSON that yields the original text.
        using var parsed = System.Text.Json.JsonDocument.Parse(json);
        Assert.Equal(text, parsed.RootElement.GetString());
    }

    [Fact]
    public void NoteCardWritesTheSaveThenItsPath()
    {
        var root = Directory.CreateTempSubdirectory("replay-note").FullName;
        var log = new List<string>();
        // No viewer running and no card program to start: the note file is all that is left.
        using var card = new NoteCard(Path.Combine(root, "missing.exe"), root, () => null, log.Add);
        string Note() => File.ReadAllText(Path.Combine(root, "note.json"));

        // With nothing started, Saving returns false but still writes a "saved" note with an empty
        // path.
        Assert.False(card.Saving());
        var saving = System.Text.Json.JsonDocument.Parse(Note()).RootElement;
        Assert.Equal("saved", saving.GetProperty("mode").GetString());
        Assert.Equal("", saving.GetProperty("path").GetString());

        // The quotes in the file name test escaping inside note.json.
        var path = Path.Combine(root, "Replay \"1\".mp4");
        card.Saved(path);
        var saved = System.Text.Json.JsonDocument.Parse(Note()).RootElement;
        Assert.Equal("saved", saved.GetProperty("mode").GetString());
        Assert.Equal(path, saved.GetProperty("path").GetString());
        Assert.False(saved.GetProperty("warn").GetBoolean());
        // Each write carries a larger id than the one before.
        Assert.True(saved.GetProperty("id").GetInt32() > saving.GetProperty("id").GetInt32());

        card.Text("disk full", true);
        var text = System.Text.Json.JsonDocument.Parse(Note()).RootElement;
        Assert.Equal(("text", "disk full", true),
            (text.GetProperty("mode").GetString(), text.GetProperty("text").GetString(), text.GetProperty("warn").GetBoolean()));
        Assert.Contains(log, line => line.StartsWith("note card: not started"));
    }
}
