namespace Replay.Recording;

// A pad's state, one moment at a time: which buttons are down, the position each switch is in, and
// the value of each axis. Take() turns the change since the last moment into presses and movement.

public sealed class ControllerCounter
{
    /// <summary>
    /// Callers write the current state into these three arrays before each Take(); the lengths are
    /// fixed by the constructor.
    /// </summary>
    public bool[] Buttons { get; }
    public int[] Switches { get; }
    public double[] Axes { get; }

    private readonly bool[] lastButtons;
    private readonly int[] lastSwitches;
    private readonly double[] lastAxes;
    private bool primed;

    public ControllerCounter(int buttons, int switches, int axes)
    {
        Buttons = new bool[buttons];
        Switches = new int[switches];
        Axes = new double[axes];
        lastButtons = new bool[buttons];
        lastSwitches = new int[switches];
        lastAxes = new double[axes];
    }

    // This moment: buttons newly down and switches moved to a non-zero position count as presses;
    // axis movement of at least 0.02 since the last counted position is summed, smaller changes are
    // left as drift. The first reading only records where everything rests.
    public (int Pressed, double Turned) Take()
    {
        var pressed = 0;
        var turned = 0.0;
        if (primed)
        {
            for (var i = 0; i < Buttons.Length; i++)
                if (Buttons[i] && !lastButtons[i]) pressed++;
            for (var i = 0; i < Switches.Length; i++)
                if (Switches[i] != lastSwitches[i] && Switches[i] != 0) pressed++;
            for (var i = 0; i < Axes.Length; i++)
            {
                var d = Math.Abs(Axes[i] - lastAxes[i]);
                // A change under 0.02 leaves lastAxes where it was, so slow drift accumulates
                // against the last counted position and is counted once it reaches 0.02.
                if (d >= 0.02)
                {
                    turned += d;
                    lastAxes[i] = Axes[i];
                }
            }
        }
        else
        {
            // Buttons and switches are copied below on every call; axes only here and when a
            // movement is counted.
            Axes.CopyTo(lastAxes, 0);
        }

        primed = true;
        Buttons.CopyTo(lastButtons, 0);
        Switches.CopyTo(lastSwitches, 0);
        return (pressed, turned);
    }
}
