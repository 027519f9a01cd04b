
/*
 * Checks that Localizer takes its language from viewer.json under Localizer.Root, re-reading it at
 * most every two seconds, and checks the English status texts and the clips folder. Both tests
 * write through Language into one shared root, so whatever answer one test leaves cached is what
 * the other starts with. That is why they sleep 2.1 s.
 */
namespace Replay.Recorder.Tests;

public class LocalizerTests
{
    private static void Language(string language)
    {
        // Root is set only once, so every call and both tests write into the folder Localizer
        // reads.
        if (Localizer.Root.Length == 0)
            Localizer.Root = Directory.CreateTempSubdirectory("replay-viewer").FullName;
        // The doubled braces make the file {"language":"zh"}.
        File.WriteAllText(Path.Combine(Localizer.Root, "viewer.json"), $"{{\"language\":\"{language}\"}}");
    }

    [Fact]
    public void LanguageFollowsViewerJsonReadAtMostEveryTwoSeconds()
    {
        Language("zh");
        // Sleeping past two seconds drops any language read earlier.
        Thread.Sleep(2100);
        Assert.Equal("已锁屏，暂停中", Localizer.Status("locked"));
        Language("en");
        // Still the answer read a moment ago.
        Assert.False(Localizer.English);
        Thread.Sleep(2100);
        Assert.Equal("Paused while locked", Localizer.Status("locked"));
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos", "Replay"),
            Localizer.ClipsFolder());
    }

    [Theory]
    [InlineData("recording", "", "Recording in the background")]
    [InlineData("paused", "17:30", "Paused until 17:30")]
    [InlineData("diskLow", "", "Paused: the disk is almost full")]
    [InlineData("noEncoder", "", "Can't record: the graphics has no hardware video encoder")]
    [InlineData("", "", "Starting…")]
    public void StatusText(string code, string arg, string expected)
    {
        Language("en");
        // The sleep is skipped when English is already in effect, whichever test ran first.
        if (!Localizer.English)
            Thread.Sleep(2100);
        Assert.Equal(expected, Localizer.Status(code, arg));
    }
}
