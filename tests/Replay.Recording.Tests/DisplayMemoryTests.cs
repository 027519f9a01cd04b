using System.Reflection;

namespace Replay.Recording.Tests;

// DisplayMemory is process-wide: its tests run one after another in this class, each from a fresh start,
// as a new run of the program would have it.
public sealed class DisplayMemoryTests : IDisposable
{
    private static readonly FieldInfo Known = typeof(DisplayMemory).GetField("known", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly FieldInfo OnSince = typeof(DisplayMemory).GetField("onSince", BindingFlags.NonPublic | BindingFlags.Static)!;
    private readonly string folder = Directory.CreateTempSubdirectory("display").FullName;

    public DisplayMemoryTests() => Restart();

    public void Dispose()
    {
        Restart();
        DisplayMemory.File = null;
        Directory.Delete(folder, true);
    }

    // What a new process starts from: nothing loaded, never told about the screen.
    private static void Restart()
    {
        Known.SetValue(null, null);
        OnSince.SetValue(null, 0L);
    }

    [Fact]
    public void KeptValuesAreWrittenToFileAndReadBackByTheNextRun()
    {
        var file = Path.Combine(folder, "displays.json");
        DisplayMemory.File = file;
        Assert.Null(DisplayMemory.Of(@"\\.\DISPLAY1"));

        DisplayMemory.Keep(@"\\.\DISPLAY1", 1.5f, 800f);
        DisplayMemory.Keep(@"\\.\DISPLAY2", 2f, 400f);
        DisplayMemory.Keep(@"\\.\DISPLAY1", 2.5f, 1000f);
        Restart();

        Assert.Equal<(float, float)?>((2.5f, 1000f), DisplayMemory.Of(@"\\.\display1"));
        Assert.Equal<(float, float)?>((2f, 400f), DisplayMemory.Of(@"\\.\DISPLAY2"));
        Assert.False(File.Exists(file + ".tmp"));

        // Unchanged values leave the file alone.
        File.Delete(file);
        DisplayMemory.Keep(@"\\.\DISPLAY2", 2f, 400f);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void EntriesThatAreNotTwoPositiveNumbersAreDropped()
    {
        var file = Path.Combine(folder, "displays.json");
        File.WriteAllText(file, "{\"A\":[1.25,600],\"B\":[0,600],\"C\":[1,-1],\"D\":[1,2,3],\"E\":\"x\"}");
        DisplayMemory.File = file;

        Assert.Equal<(float, float)?>((1.25f, 600f), DisplayMemory.Of("A"));
        Assert.All(new[] { "B", "C", "D", "E" }, name => Assert.Null(DisplayMemory.Of(name)));
    }

    [Fact]
    public void AnswersAreTrustedOnlyFiveSecondsAfterTheScreenCameBackOn()
    {
        // Never told: trusted. Told on the first time: trusted at once.
        Assert.True(DisplayMemory.Trusted);
        DisplayMemory.ScreenOn(true);
        Assert.True(DisplayMemory.Trusted);
        Assert.True(DisplayMemory.ScreenIsOn);

        DisplayMemory.ScreenOn(false);
        Assert.False(DisplayMemory.Trusted);
        Assert.False(DisplayMemory.ScreenIsOn);

        DisplayMemory.ScreenOn(true);
        Assert.True(DisplayMemory.ScreenIsOn);
        Assert.False(DisplayMemory.Trusted);

        // The clock moved on: the moment it came on is set back as if that time had passed.
        var on = (long)OnSince.GetValue(null)!;
        OnSince.SetValue(null, on - 4_900);
        Assert.False(DisplayMemory.Trusted);
        OnSince.SetValue(null, on - 5_000);
        Assert.True(DisplayMemory.Trusted);
    }
}
