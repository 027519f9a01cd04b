using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScreenReplay;

/// <summary>
/// The tray icon: starts the engine, shows its status in the tooltip and offers its actions in the
/// icon's menu (save replay, pause/resume, microphone settings, exit). The save hotkey goes through
/// HotkeyWindow; where it can't be registered the menu still saves.
/// </summary>
public sealed class TrayAppContext : ApplicationContext
{
    private static readonly double[] Gains = { 0.5, 1.0, 1.5, 2.0 };

    private readonly Config _cfg;
    private readonly string _ffmpeg;
    private readonly RecorderEngine _engine;
    private readonly NotifyIcon _icon;
    private readonly HotkeyWindow _hotkey;
    private readonly SynchronizationContext _ui;
    private readonly ToolStripMenuItem _pauseItem;
    private readonly ToolStripMenuItem _micItem;
    private readonly ToolStripMenuItem _muteItem;
    private readonly ToolStripMenuItem _monoItem;
    private readonly ToolStripMenuItem _gainItem;
    private bool _muted;
    private int _busy;          // a save or a pause/resume is running
    private bool _closed;

    public TrayAppContext(Config cfg, string ffmpeg)
    {
        _cfg = cfg;
        _ffmpeg = ffmpeg;
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _ui = SynchronizationContext.Current!;

        _hotkey = new HotkeyWindow();
        _hotkey.Pressed += SaveReplay;
        bool hotkeyOk = _hotkey.Register(cfg.SaveHotkey);

        var menu = new ContextMenuStrip();
        var save = new ToolStripMenuItem(hotkeyOk ? $"Save replay\t{cfg.SaveHotkey}" : "Save replay", null, (_, _) => SaveReplay());
        save.Font = new Font(save.Font, FontStyle.Bold);
        menu.Items.Add(save);
        _pauseItem = new ToolStripMenuItem("Pause recording", null, (_, _) => TogglePause());
        menu.Items.Add(_pauseItem);
        menu.Items.Add(new ToolStripSeparator());

        _micItem = new ToolStripMenuItem("Record microphone", null, (_, _) => ToggleMic()) { Checked = cfg.CaptureMic };
        _muteItem = new ToolStripMenuItem("Mute microphone", null, (_, _) => ToggleMute());
        _monoItem = new ToolStripMenuItem("Mono microphone", null, (_, _) => ToggleMono()) { Checked = cfg.MicMono };
        _gainItem = new ToolStripMenuItem("Microphone gain");
        foreach (var g in Gains)
        {
            var gain = g;
            _gainItem.DropDownItems.Add(new ToolStripMenuItem($"{gain * 100:0}%", null, (_, _) => SetGain(gain))
            { Checked = Math.Abs(cfg.MicGain - gain) < 0.01 });
        }
        var micMenu = new ToolStripMenuItem("Microphone");
        micMenu.DropDownItems.AddRange(new ToolStripItem[] { _micItem, _muteItem, _monoItem, _gainItem });
        menu.Items.Add(micMenu);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => ExitThread()));

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "ScreenReplay",
            ContextMenuStrip = menu,
            Visible = true,
        };

        _engine = new RecorderEngine(cfg, ffmpeg);
        _engine.StatusChanged += s => _ui.Post(_ => ShowStatus(s), null);
        try
        {
            _engine.Start();
            Notify("ScreenReplay is recording",
                hotkeyOk ? $"Press {cfg.SaveHotkey} to save the last {cfg.BufferMinutes} min."
                         : $"The hotkey {cfg.SaveHotkey} is not available: save from this icon's menu.", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            ShowStatus("Error");
            Notify("ScreenReplay could not start recording", ex.Message, ToolTipIcon.Error);
        }
    }

    private void ShowStatus(string status)
    {
        if (_closed) return;
        var text = "ScreenReplay: " + status;
        _icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;   // NotifyIcon's limit
        _pauseItem.Text = _engine.IsRunning ? "Pause recording" : "Resume recording";
        if (status == "Recording") _engine.SetMicMuted(_muted);   // a restarted engine makes a new, unmuted mixer
        if (status == "Error")
            Notify("ScreenReplay stopped recording", _engine.LastError ?? "ffmpeg keeps failing; see the log in " + Config.LogDir, ToolTipIcon.Error);
    }

    private void SaveReplay()
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        Task.Run(() => ReplaySaver.Save(_cfg, _ffmpeg)).ContinueWith(t => _ui.Post(_ =>
        {
            Interlocked.Exchange(ref _busy, 0);
            if (t.Exception is { } ex) Notify("Replay not saved", ex.GetBaseException().Message, ToolTipIcon.Warning);
            else Notify("Replay saved", t.Result, ToolTipIcon.Info);
        }, null));
    }

    private void TogglePause()
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        bool running = _engine.IsRunning;
        // Stop waits for ffmpeg to quit, so both run off the UI thread.
        Task.Run(() =>
        {
            if (running) { _engine.Stop(); return; }
            _engine.Start();
            _engine.SetMicMuted(_muted);   // a new mixer starts unmuted
        }).ContinueWith(t => _ui.Post(_ =>
        {
            Interlocked.Exchange(ref _busy, 0);
            if (t.Exception is { } ex) Notify("ScreenReplay could not resume", ex.GetBaseException().Message, ToolTipIcon.Error);
            ShowStatus(_engine.IsRunning ? "Recording" : "Paused");
        }, null));
    }

    private void ToggleMic()
    {
        _cfg.CaptureMic = !_cfg.CaptureMic;
        _micItem.Checked = _cfg.CaptureMic;
        _cfg.Save();
        _engine.ReconfigureMic(_cfg.CaptureMic, _cfg.MicDevice);   // the mixer keeps its mute for the new mic
    }

    private void ToggleMute()
    {
        _muted = !_muted;
        _muteItem.Checked = _muted;
        _engine.SetMicMuted(_muted);
    }

    private void ToggleMono()
    {
        _cfg.MicMono = !_cfg.MicMono;
        _monoItem.Checked = _cfg.MicMono;
        _cfg.Save();
        _engine.SetMicMono(_cfg.MicMono);
    }

    private void SetGain(double gain)
    {
        _cfg.MicGain = gain;
        foreach (ToolStripMenuItem item in _gainItem.DropDownItems)
            item.Checked = item.Text == $"{gain * 100:0}%";
        _cfg.Save();
        _engine.SetMicGain(gain);
    }

    private void Notify(string title, string text, ToolTipIcon icon)
    {
        try { _icon.ShowBalloonTip(5000, title, text, icon); } catch { }
    }

    protected override void ExitThreadCore()
    {
        if (!_closed)
        {
            _closed = true;
            _engine.Dispose();
            _icon.Visible = false;
            _icon.Dispose();
            _hotkey.Dispose();
        }
        base.ExitThreadCore();
    }
}
