using System.Runtime.InteropServices;

namespace Replay.Recorder;

internal static class Program
{
    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(nint context);

    /// <summary>
    /// A sibling file written and renamed into place. Two signals must never be a
    /// file and then a message: the gap between them was where closing the app used
    /// to restart it. One atomic write, then the message as a hint that is no longer
    /// trusted to be what the state means.
    /// </summary>
    internal static void WriteAtomic(string path, string content)
    {
        // Unique per process and per call, for example "open.request.1234.<32 hex>.tmp", so
        // concurrent writers never share a temporary file.
        var tmp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tmp, content);
            File.Move(tmp, path, true);
        }
        catch (Exception)
        {
            try
            {
                File.Delete(tmp);
            }
            catch (Exception) { }
            File.WriteAllText(path, content);
        }
    }

    /// <summary>
    /// Up to 6 tries 25 ms apart, about 150 ms in all, while the file is locked. True only when
    /// this call deleted it; false when it was already gone.
    /// </summary>
    internal static bool TryTakeRequest(string path)
    {
        for (var attempt = 0; attempt < 6; attempt++)
        {
            if (!File.Exists(path))
                return false;
            try
            {
                File.Delete(path);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(25);
            }
        }
        return false;
    }

    /// <summary>
    /// Like TryTakeRequest, but reads the trimmed content before deleting. content stays empty
    /// whenever this returns false.
    /// </summary>
    internal static bool TryConsumeRequest(string path, out string content)
    {
        content = "";
        for (var attempt = 0; attempt < 6; attempt++)
        {
            if (!File.Exists(path))
                return false;
            try
            {
                var text = File.ReadAllText(path).Trim();
                File.Delete(path);
                content = text;
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(25);
            }
        }
        return false;
    }

    [STAThread]
    private static void Main(string[] args)
    {
        var paths = RecorderPaths.FromEnvironment();
        // The colours last written out, published through the package's own
        // localappdata: see DisplayMemory for what this answers.
        Replay.Recording.DisplayMemory.File = Path.Combine(paths.Root, "display-color.json");
        // The per-root recorder identity is stable and does not collide with
        // the GUI's.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(paths.Root.ToLowerInvariant()))).Substring(0, 12);
        // The root is lower-cased so different casings of one folder map to the same name. 12 hex
        // characters are the first 6 bytes of the SHA-1. "Local\" limits the mutex to this
        // session.
        var single = "Local\\ReplayRecorder.Single." + hash;
        if (args.Contains("--quit"))
        {
            var request = Path.Combine(paths.Root, "quit.request");
            // Opened without owning it; createdNew means no recorder holds this name.
            using var signal = new Mutex(false, single, out var createdNew);
            if (!createdNew)
            {
                // Write before asking. The recorder may be exiting right then,
                // and the exiting process can be the only one that would have
                // seen a mutex from us. Having written first, it leaves one
                // behind rather than meeting a quiet mutex and nobody's file.
                try
                {
                    WriteAtomic(request, "quit");
                }
                catch (Exception) { }
                var settled = false;
                try
                {
                    // Acquiring means the recorder released the mutex on exit, and an abandoned
                    // mutex means it exited without releasing. Both count as done. On a timeout
                    // the request stays for the recorder to find.
                    if (signal.WaitOne(4500))
                    {
                        settled = true;
                        signal.ReleaseMutex();
                    }
                }
                catch (AbandonedMutexException)
                {
                    settled = true;
                }
                if (settled)
                {
                    TryTakeRequest(request);
                    return;
                }
            }
            else
            {
                // No recorder is running: a quit left behind would only stop
                // the next one.
                TryTakeRequest(request);
            }
            return;
        }
        // By hand and from the shortcut both: something is usable the moment it
        // is on screen, and waiting for the engine to listen first is waiting
        // for nothing to do with being usable. The machine brings the tray up
        // and needs no control at all.
        var updated = args.Contains("--updated");
        // Nobody asked for this one: it is the tray held open at sign-in, and a
        // control window doing nothing was what the person came back to.
        // Packaged.StartedAtSignIn() covers the sign-in task reaching Main as a
        // foreground launch, which does not carry the argument at all.
        if (!args.Contains("--background") && !updated && !Packaged.StartedAtSignIn())
        {
            // Whoever runs is asked to show its window; a relaunch after an
            // update is not a person asking.
            try
            {
                WriteAtomic(Path.Combine(paths.Root, "open.request"), "open");
            }
            catch (Exception) { }
        }

        // Owned from the start. If it already existed, another recorder runs, and the open.request
        // written above is for that one.
        using var single_mutex = new Mutex(true, single, out var created);
        if (!created)
            return;
        // Cleared only after taking ownership, so a quit left from earlier does not stop this
        // recorder.
        TryTakeRequest(Path.Combine(paths.Root, "quit.request"));
        // System aware for the capture rectangle and cursor geometry rather
        // than what the process manifest happened to declare.
        // -2 is DPI_AWARENESS_CONTEXT_SYSTEM_AWARE.
        SetProcessDpiAwarenessContext(-2);
        using var recorder = new RecorderApp(paths, updated);
        recorder.Run();
    }
}
