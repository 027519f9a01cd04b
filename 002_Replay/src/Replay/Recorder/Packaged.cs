using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Replay.Recorder;

/// <summary>
/// What the recorder does only when it runs with package identity: being
/// brought back after an update, and starting at sign-in.
/// </summary>
internal static class Packaged
{
    /// <summary>Whether the process runs with package identity.</summary>
    public static readonly bool Is = HasIdentity();

    private static bool HasIdentity()
    {
        try
        {
            // Package.Current throws in a process without package identity; the catch turns that
            // into false.
            return Windows.ApplicationModel.Package.Current?.Id is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Asks to be brought back after a restart for an update.</summary>
    public static void RestartAfterUpdate(Action<string> log)
    {
        if (!Is)
            return;
        // "--background": brought back by Windows rather than by the person,
        // so the restarted recorder asks for no window.
        var hr = RegisterApplicationRestart(
            "--background",
            1 /* RESTART_NO_CRASH */ | 2 /* RESTART_NO_HANG */ | 8 /* RESTART_NO_REBOOT */
        );
        if (hr != 0)
            log($"restart after update not registered: 0x{hr:x8}");
    }

    /// <summary>Whether the sign-in task, not the person, brought this up.</summary>
    public static bool StartedAtSignIn()
    {
        if (!Is)
            return false;
        try
        {
            return Windows.ApplicationModel.AppInstance.GetActivatedEventArgs()?.Kind
                == Windows.ApplicationModel.Activation.ActivationKind.StartupTask;
        }
        catch
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "RegisterApplicationRestart", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string commandLine, int flags);

    public static async Task SetStartupAsync(bool on, Action<string> log)
    {
        try
        {
            // The id has to match the startup task declared in the package manifest.
            var task = await Windows.ApplicationModel.StartupTask.GetAsync("ScreenReplayAtSignIn");
            if (on)
            {
                // Only Disabled can be turned on from here. DisabledByUser and DisabledByPolicy
                // are left alone and logged.
                if (task.State == Windows.ApplicationModel.StartupTaskState.Disabled)
                    log(
                        "startup task: "
                            + await task.RequestEnableAsync()
                    );
                else if (task.State is not Windows.ApplicationModel.StartupTaskState.Enabled)
                    log("startup task left " + task.State);
            }
            else if (task.State is Windows.ApplicationModel.StartupTaskState.Enabled)
            {
                task.Disable();
                log("startup task: disabled");
            }
        }
        catch (Exception e)
        {
            log("startup task failed: " + e.Message);
        }
    }
}
