namespace Replay.Recording;

// Facts about the machine's graphics that recording is built on.
public static class Graphics
{
    // Whether the default GPU shares its memory with the CPU.
    public static bool Shared => Gpu.DefaultIsShared();
}
