using System.Text.Json;

namespace Replay.Recording;

// What each display was last seen to be, so its colour can be given when it can't be asked. The
// values are kept per device name and, when File is set, written to it as JSON.
public static class DisplayMemory
{
    private static readonly object Gate = new();
    private static Dictionary<string, (float White, float Peak)>? known;
    private static long onSince;

    // onSince is the tick the screen came on, -1 while it is off, and zero when never told.
    public static void ScreenOn(bool on)
    {
        // The first time it is told, the screen counts as already on for five seconds, so its answers
        // are trusted at once; after it was off, they wait the five seconds.
        var seeded = Interlocked.Read(ref onSince) == 0;
        // The seeded start is at least 1, so a very small tick count still reads as "told" rather
        // than 0.
        Interlocked.Exchange(ref onSince, !on ? -1 : seeded ? Math.Max(1, Environment.TickCount64 - 5000) : Environment.TickCount64);
    }

    public static bool ScreenIsOn => Interlocked.Read(ref onSince) >= 0;

    // Live answers are trusted when never told otherwise, or once the screen has been on five seconds.
    internal static bool Trusted
    {
        get
        {
            var since = Interlocked.Read(ref onSince);
            // While off (-1), answers are never trusted.
            return since == 0 || since > 0 && Environment.TickCount64 - since >= 5000;
        }
    }

    public static string? File { get; set; }

    internal static (float White, float Peak)? Of(string device)
    {
        lock (Gate)
            return Load().TryGetValue(device, out var known) ? known : null;
    }

    internal static void Keep(string device, float white, float peak)
    {
        lock (Gate)
        {
            var known = Load();
            // When nothing changed the file is not rewritten.
            if (known.TryGetValue(device, out var so) && so == (white, peak)) return;
            known[device] = (white, peak);
            if (File is null) return;
            try
            {
                // The file is written to a .tmp sibling and then moved over, so a failed write
                // never leaves a half file in place; any write error is swallowed and the values
                // stay in memory.
                var temp = File + ".tmp";
                using (var stream = System.IO.File.Create(temp))
                using (var json = new Utf8JsonWriter(stream))
                {
                    json.WriteStartObject();
                    foreach (var (name, (w, p)) in known)
                    {
                        json.WriteStartArray(name);
                        json.WriteNumberValue(w);
                        json.WriteNumberValue(p);
                        json.WriteEndArray();
                    }
                    json.WriteEndObject();
                }
                System.IO.File.Move(temp, File, true);
            }
            catch (Exception) { }
        }
    }

    private static Dictionary<string, (float, float)> Load()
    {
        // Loaded once; setting File after the first Of or Keep does not reload it.
        if (known is not null) return known;
        known = new Dictionary<string, (float, float)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File is not null && System.IO.File.Exists(File))
            using (var text = JsonDocument.Parse(System.IO.File.ReadAllText(File)))
            {
                foreach (var entry in text.RootElement.EnumerateObject())
                {
                    var pair = entry.Value;
                    // Entries must be a two-number array with both values positive; anything else
                    // is dropped.
                    if (pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() == 2 &&
                        pair[0].TryGetSingle(out var white) && pair[1].TryGetSingle(out var peak) &&
                        white > 0 && peak > 0)
                        known[entry.Name] = (white, peak);
                }
            }
        }
        catch (Exception) { }
        return known;
    }
}
