using System.Windows.Forms;

namespace ScreenReplay;

/// <summary>What the Windows Forms generator writes for newer targets; on net48 it is written by hand.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
