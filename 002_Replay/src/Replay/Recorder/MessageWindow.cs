using System.Runtime.InteropServices;

namespace Replay.Recorder;

/// <summary>The tray's own message loop, with timers on its thread.</summary>
/// <remarks>
/// The tray is a process of its own and nothing else was keeping a message
/// loop: not WinForms, not the Microsoft.UI one. A WM_TIMER is delivered to
/// the thread that owns the window's queue, and with no loop nothing ever
/// fires it.
/// </remarks>
internal sealed class MessageWindow : IDisposable
{
    /// <summary>
    /// Handle from RegisterPowerSettingNotification; zero when registration failed or once Dispose
    /// has released it, and Dispose releases only a non-zero one.
    /// </summary>
    private nint powerNotify;

    /// <summary>
    /// Mirrors the Win32 MSG structure field for field, so GetMessageW can fill it in place; the
    /// order and widths must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }

    /// <summary>
    /// Mirrors WNDCLASSEXW; the Unicode char set makes the two strings marshal as wide-character
    /// pointers, and Size has to be the marshalled size for RegisterClassExW to accept it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public int Size;
        public uint Style;
        public nint WndProc;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    private const uint WmTimer = 0x0113;
    private const uint WmInput = 0x00FF;
    private const uint WmInputDeviceChange = 0x00FE;
    /// <summary>
    /// In the WM_APP range: the wake-up for callbacks queued in posted, drained all at once by
    /// WndProc.
    /// </summary>
    private const uint WmPosted = 0x8001;
    private const uint WmPanelChose = 0x8051;
    /// <summary>
    /// Held in a field because only a function pointer to it goes to native code. Without this
    /// reference the delegate could be collected while the window lives, and the next message would
    /// call into freed memory.
    /// </summary>
    private readonly WndProcHandler proc;
    private readonly Action<string> log;
    private readonly nint instance;
    private readonly uint taskbarCreated;

    /// <summary>GUID_CONSOLE_DISPLAY_STATE, the power setting that follows the display.</summary>
    private static Guid consoleDisplayState = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");
    private readonly System.Threading.SynchronizationContext? before;
    public Action<nint>? Input;
    public Action<nint, nint>? InputDevice;
    /// <summary>
    /// Keyed by the id handed to SetTimer. A WM_TIMER whose id is no longer here is ignored.
    /// </summary>
    private readonly Dictionary<nuint, Action> timers = new();
    private readonly List<int> hotkeys = new();
    /// <summary>
    /// Concurrent because Post can be called from any thread, while only WndProc drains it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(
        System.Threading.SendOrPostCallback D,
        object? State
    )> posted = new();
    /// <summary>
    /// Timer ids count up from 1 and are not reused while this window exists.
    /// </summary>
    private nuint nextTimer = 1;

    public MessageWindow(Action<string> log)
    {
        this.log = log;
        proc = WndProc;
        // The executable's own module; the class is registered and unregistered against this same
        // handle.
        instance = GetModuleHandleW(null);
        var wc = new WndClassEx
        {
            Size = Marshal.SizeOf<WndClassEx>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(proc),
            Instance = instance,
            ClassName = "ScreenReplay.Recorder",
        };
        RegisterClassExW(ref wc);
        // A zero-sized popup that is never shown. It is a top-level window rather than a
        // message-only one, because message-only windows receive no broadcasts such as
        // WM_DISPLAYCHANGE or TaskbarCreated.
        Handle = CreateWindowExW(
            0,
            "ScreenReplay.Recorder",
            "ScreenReplay",
            0x80000000,
            0,
            0,
            0,
            0,
            nint.Zero,
            nint.Zero,
            instance,
            nint.Zero
        );
        // GetLastWin32Error is meaningful here only because CreateWindowExW is declared with
        // SetLastError.
        if (Handle == nint.Zero)
            throw new InvalidOperationException(
                "the recorder's window could not be made: " + Marshal.GetLastWin32Error()
            );
        // Explorer is a lower integrity process than this one, and a window
        // message that would otherwise not get past that boundary is the
        // announcement that Explorer has restarted and wants the icon again.
        taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        ChangeWindowMessageFilterEx(Handle, taskbarCreated, 1 /* MSGFLT_ALLOW */, nint.Zero);
        // And the panel's choice.
        ChangeWindowMessageFilterEx(Handle, WmPanelChose, 1, nint.Zero);
        // Lock, unlock and the like, for this session.
        WTSRegisterSessionNotification(Handle, 0 /* NOTIFY_FOR_THIS_SESSION */);
        // Flags 0 send the notifications to this window, as WM_POWERBROADCAST with
        // PBT_POWERSETTINGCHANGE.
        powerNotify = RegisterPowerSettingNotification(Handle, ref consoleDisplayState, 0);
        // Continuations come back to this thread, through the window's queue.
        before = System.Threading.SynchronizationContext.Current;
        // Context records the current thread as its owner, so this constructor has to run on the
        // thread that later calls Run.
        System.Threading.SynchronizationContext.SetSynchronizationContext(new Context(this));
    }

    public nint Handle { get; }

    public event Action<int>? HotkeyPressed;

    public event Action<int>? SessionChanged;

    public event Action<int>? PowerChanged;

    /// <summary>The panel's answer, carrying the branch that was chosen.</summary>
    public event Action<int>? PanelChose;

    public event Action<nint, nint>? TrayMessage;

    /// <summary>Explorer has restarted and the tray icon has to be made again.</summary>
    public event Action? TaskbarCreated;

    /// <summary>The window was asked to close, as at shutdown.</summary>
    public event Action? CloseAsked;

    /// <summary>
    /// The arrangement of the displays has changed. Windows announces this to
    /// everything at once, so the size of the desktop is re-read on this
    /// message rather than polled.
    /// </summary>
    public event Action? DisplayChanged;

    /// <summary>The monitor's backlight, as the monitor reports it.</summary>
    /// <remarks>
    /// Arrives with the display switched off, which is when a session that
    /// is already locked has nothing to tell it by.
    /// </remarks>
    public event Action<bool>? ScreenPower;

    /// <summary>
    /// Runs until WM_QUIT (0) or an error (-1). It must be called on the thread that created the
    /// window, since that thread's queue is the one receiving its messages.
    /// </summary>
    public void Run()
    {
        while (GetMessageW(out var msg, nint.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
    }

    /// <summary>
    /// PostQuitMessage posts to the calling thread's queue, so this ends Run only when called on
    /// the window's thread.
    /// </summary>
    public void Quit() => PostQuitMessage(0);

    /// <summary>
    /// Repeats every ms milliseconds until Stop is called with the returned id. For example, the
    /// first two calls return 1 and 2.
    /// </summary>
    public nuint Every(int ms, Action tick)
    {
        var id = nextTimer++;
        timers[id] = tick;
        SetTimer(Handle, id, (uint)ms, nint.Zero);
        return id;
    }

    /// <summary>
    /// An unknown id is a no-op. Removing the entry first means a WM_TIMER already queued for it
    /// finds nothing to call.
    /// </summary>
    public void Stop(nuint id)
    {
        if (timers.Remove(id))
            KillTimer(Handle, id);
    }

    public bool RegisterHotkey(int id, uint modifiers, uint key)
    {
        // 0x4000 is MOD_NOREPEAT: holding the keys down does not deliver repeated WM_HOTKEY
        // messages.
        var ok = RegisterHotKey(Handle, id, modifiers | 0x4000 /* NOREPEAT */, key);
        if (ok)
            hotkeys.Add(id);
        return ok;
    }

    /// <summary>
    /// Called from native code, where an exception must not escape. Everything is caught, logged,
    /// and answered with zero.
    /// </summary>
    private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            switch (msg)
            {
                case WmInput:
                    // Breaks out rather than returning, so DefWindowProcW still sees WM_INPUT,
                    // which Windows needs for its cleanup of the input data.
                    Input?.Invoke(lParam);
                    break;
                case WmInputDeviceChange:
                    InputDevice?.Invoke(wParam, lParam);
                    return nint.Zero;
                case WmPosted:
                    // One message can find several callbacks queued, or none if an earlier message
                    // already drained them. Each callback's exception is logged so the ones after
                    // it still run.
                    while (posted.TryDequeue(out var p))
                    {
                        try
                        {
                            p.D(p.State);
                        }
                        catch (Exception e)
                        {
                            log("unhandled: " + e);
                        }
                    }
                    return nint.Zero;
                case WmTimer:
                    if (timers.TryGetValue((nuint)wParam, out var tick))
                        tick();
                    return nint.Zero;
                case 0x0312: // WM_HOTKEY
                    HotkeyPressed?.Invoke((int)wParam);
                    return nint.Zero;
                case 0x02B1: // WM_WTSSESSION_CHANGE
                    SessionChanged?.Invoke((int)wParam);
                    return nint.Zero;
                case 0x0218: // WM_POWERBROADCAST
                    // Setting changes are answered here and never reach PowerChanged.
                    if ((int)wParam == 0x8013) // PBT_POWERSETTINGCHANGE
                    {
                        // The console display's state: the data is 0 when
                        // the display is off.
                        if (lParam != nint.Zero)
                        {
                            // POWERBROADCAST_SETTING: a 16-byte GUID, then the data length at
                            // offset 16, then the data at offset 20. The length check guards the
                            // 4-byte read. For this setting, 0 is off, 1 is on and 2 is dimmed,
                            // and dimmed counts as on.
                            var setting = Marshal.PtrToStructure<Guid>(lParam);
                            var length = Marshal.ReadInt32(lParam, 16);
                            if (setting == consoleDisplayState && length >= 4)
                                ScreenPower?.Invoke(Marshal.ReadInt32(lParam, 20) != 0);
                        }
                        // TRUE, which grants any request carried by the broadcast.
                        return 1;
                    }
                    PowerChanged?.Invoke((int)wParam);
                    return 1;
                case 0x8002: // WM_APP + 2, the icon: click, menu, hover
                    TrayMessage?.Invoke(wParam, lParam);
                    return nint.Zero;
                case WmPanelChose:
                    PanelChose?.Invoke((int)wParam);
                    return nint.Zero;
                // Breaks out to DefWindowProcW as well, so the default handling still runs.
                case 0x007E: // WM_DISPLAYCHANGE
                    DisplayChanged?.Invoke();
                    break;
                // Returning without DefWindowProcW keeps the window alive, since the default
                // handling of WM_CLOSE destroys it.
                case 0x0010: // WM_CLOSE: at shutdown, before anything is torn down
                    CloseAsked?.Invoke();
                    return nint.Zero;
            }
            // A registered message id is only known at run time, so it cannot be a case label. A
            // zero id means registration failed and would otherwise match WM_NULL.
            if (msg == taskbarCreated && taskbarCreated != 0)
            {
                TaskbarCreated?.Invoke();
                return nint.Zero;
            }
        }
        catch (Exception e)
        {
            log("unhandled: " + e);
            return nint.Zero;
        }
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Enqueued before the message is posted, so the message never arrives ahead of its callback.
    /// If the post fails, the callback waits in the queue for the next WmPosted.
    /// </summary>
    private void Post(System.Threading.SendOrPostCallback callback, object? state)
    {
        posted.Enqueue((callback, state));
        PostMessageW(Handle, WmPosted, nint.Zero, nint.Zero);
    }

    /// <summary>
    /// A context that sends to the thread that owns these messages, through
    /// the window's own ordered queue.
    /// </summary>
    /// <remarks>
    /// A send on the owning thread runs the callback at once; from any other
    /// thread it is posted and waited for, and what it threw is thrown again
    /// on the sending thread.
    /// </remarks>
    private sealed class Context(MessageWindow window) : System.Threading.SynchronizationContext
    {
        private MessageWindow window = window;
        /// <summary>
        /// The thread that built the MessageWindow, which is the one that dispatches its messages.
        /// </summary>
        private readonly int thread = Environment.CurrentManagedThreadId;

        public override void Post(System.Threading.SendOrPostCallback d, object? state) =>
            window.Post(d, state);

        /// <summary>
        /// From another thread, the caller blocks until Run dispatches the callback on the owning
        /// thread.
        /// </summary>
        public override void Send(System.Threading.SendOrPostCallback d, object? state)
        {
            if (Environment.CurrentManagedThreadId == thread)
            {
                d(state);
                return;
            }
            using var done = new System.Threading.ManualResetEventSlim();
            Exception? thrown = null;
            window.Post(
                _ =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                },
                null
            );
            done.Wait();
            if (thrown is not null)
                throw thrown;
        }
    }

    private delegate nint WndProcHandler(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WndClassEx wc);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClassW(string className, nint instance);

    [DllImport("user32.dll", EntryPoint = "RegisterPowerSettingNotification")]
    private static extern nint RegisterPowerSettingNotification(nint recipient, ref Guid setting, uint flags);

    [DllImport("user32.dll", EntryPoint = "UnregisterPowerSettingNotification")]
    private static extern bool UnregisterPowerSettingNotification(nint handle);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(
        uint exStyle,
        string className,
        string title,
        uint style,
        int x,
        int y,
        int w,
        int h,
        nint parent,
        nint menu,
        nint instance,
        nint param
    );

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessageW(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    private static extern bool TranslateMessage(ref Msg msg);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    private static extern nint DispatchMessageW(ref Msg msg);

    [DllImport("user32.dll", EntryPoint = "PostQuitMessage")]
    private static extern void PostQuitMessage(int code);

    [DllImport("user32.dll", EntryPoint = "SetTimer")]
    private static extern nuint SetTimer(nint hwnd, nuint id, uint ms, nint proc);

    [DllImport("user32.dll", EntryPoint = "KillTimer")]
    private static extern bool KillTimer(nint hwnd, nuint id);

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll", EntryPoint = "ChangeWindowMessageFilterEx")]
    private static extern bool ChangeWindowMessageFilterEx(nint hwnd, uint msg, uint action, nint status);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSRegisterSessionNotification")]
    private static extern bool WTSRegisterSessionNotification(nint hwnd, uint flags);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSUnRegisterSessionNotification")]
    private static extern bool WTSUnRegisterSessionNotification(nint hwnd);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    /// <summary>
    /// Timers, hotkeys and notifications are released against Handle while the window still exists.
    /// The class can only be unregistered once no window of it remains, and DestroyWindow has to
    /// run on the creating thread.
    /// </summary>
    public void Dispose()
    {
        foreach (var id in timers.Keys.ToList())
            Stop(id);
        foreach (var id in hotkeys)
            UnregisterHotKey(Handle, id);
        hotkeys.Clear();
        WTSUnRegisterSessionNotification(Handle);
        if (powerNotify != nint.Zero)
        {
            UnregisterPowerSettingNotification(powerNotify);
            powerNotify = nint.Zero;
        }
        DestroyWindow(Handle);
        UnregisterClassW("ScreenReplay.Recorder", instance);
        System.Threading.SynchronizationContext.SetSynchronizationContext(before);
    }
}
