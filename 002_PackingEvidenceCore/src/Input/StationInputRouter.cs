using System.Text;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Stations;

namespace PackingEvidence.Core.Input;

/// <summary>
/// Routes keyboard events from many physical devices to station controllers.
///
/// Each station has its own scan buffers, so two scanners used by two workers
/// at the same time can never interleave characters.
///
/// Printable characters always go into the scan buffer, so a bar code full of
/// digits never triggers a command mid-scan. Hotkeys are not imitated by
/// scanners in practice (a USB scanner sends digits and letters).
/// </summary>
public sealed class StationInputRouter
{
    /// <summary>
    /// Raised for a key from a device that no station claims; Handle then returns false so the
    /// caller can let the key through.
    /// </summary>
    public event Action<DeviceKey>? UnboundDeviceKey;

    /// <summary>
    /// Called with the next complete scan from any configured device, for
    /// configuring shortcut and device-specific hotkey bindings.
    /// </summary>
    public Action<string>? CaptureNextScan { get; set; }

    /// <summary>
    /// Raised when a station's manual-entry state changes, such as opening or
    /// closing manual entry mode from its configured shortcut or typing into it.
    /// The payload is the station whose input state changed.
    /// </summary>
    public event Action<string>? StationInputChanged;

    /// <summary>
    /// Device ids match case-insensitively, so the same device id in a different case reaches the
    /// same station.
    /// </summary>
    private readonly Dictionary<string, StationInput> _byDevice =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A station id bound twice replaces the earlier entry, and its devices then point at a new
    /// StationInput with empty buffers.
    /// </summary>
    private readonly Dictionary<string, StationInput> _byStation = [];

    private readonly Lock _gate = new();

    /// <summary>
    /// A device already listed under another station is taken over by this one, because the later
    /// Bind overwrites the device entry.
    /// </summary>
    public void Bind(StationController controller)
    {
        using (_gate.EnterScope())
        {
            var input = new StationInput(controller);
            _byStation[controller.StationId] = input;
            foreach (var device in controller.Station.InputDevices)
                _byDevice[device] = input;
        }
    }

    /// <summary>
    /// Replaces all bindings. Used after editing the configuration.
    /// </summary>
    public void Rebind(IEnumerable<StationController> controllers)
    {
        using (_gate.EnterScope())
        {
            // The maps are cleared under the lock, but the new controllers are bound one by one
            // afterwards, so a key arriving in between finds no binding and goes to
            // UnboundDeviceKey.
            _byDevice.Clear();
            _byStation.Clear();
        }
        foreach (var controller in controllers)
            Bind(controller);
    }

    public bool IsBound(string deviceId)
    {
        using (_gate.EnterScope())
            return _byDevice.ContainsKey(deviceId);
    }

    public bool IsManualEntryOpen(string stationId)
    {
        using (_gate.EnterScope())
            return _byStation.TryGetValue(stationId, out var input) && input.ManualEntry;
    }

    public string GetManualBuffer(string stationId)
    {
        // The buffer is written under the station's lock, so it is read under that lock too.
        StationInput? input;
        using (_gate.EnterScope())
            _byStation.TryGetValue(stationId, out input);
        if (input is null)
            return "";
        lock (input)
            return input.ManualBuffer.ToString();
    }

    /// <summary>
    /// Delivers one key to the station that owns the device.
    ///
    /// Handling runs synchronously (commands run once the station's state has
    /// been updated, UI updates are marshalled by the caller) so that an Enter
    /// cannot overtake a character that is still being processed.
    /// </summary>
    public bool Handle(DeviceKey key)
    {
        // The router lock covers only the lookup; the per-station lock below keeps one station's
        // work from holding up the others.
        StationInput? input;
        using (_gate.EnterScope())
            _byDevice.TryGetValue(key.DeviceId, out input);

        if (input is null)
        {
            UnboundDeviceKey?.Invoke(key);
            return false;
        }

        // State functions read/mutate the station's own StationInput, so concurrent hotkeys
        // and scans for the same station serialize on that object.
        Action? command = null;
        var emulationChanged = false;
        // The command is only recorded here and runs after the lock is released, so controller
        // code that calls back into the router cannot deadlock on this station.
        lock (input)
        {
            var controller = input.Controller;
            var hotkeys = controller.Station.Hotkeys;
            var scan = input.ForDevice(key.DeviceId);

            // A long pause always ends an unfinished scan.
            if (scan.Buffer.Length > 0 &&
                key.AtUtc - scan.LastCharUtc > MaxScanPause)
                scan.Buffer.Clear();

            // A stop request is waiting for its second trigger. Look at this
            // before hotkey handling, otherwise a trailing scanner Enter is
            // consumed here and can start a new stop immediately afterwards.
            if (controller.StopConfirmationPending)
            {
                // Repeats while confirmation is pending are swallowed so that holding the Stop key
                // down cannot confirm its own request.
                if (key.IsRepeat) return true;
                if (key.Character is { } confirmChar && !char.IsControl(confirmChar))
                    scan.LastCharUtc = key.AtUtc;
                else if (key.Key == (int)VirtualKey.Return)
                {
                    // A trailing scanner Enter may arrive just after stop is
                    // requested. Ignore it only within the normal scanner
                    // boundary window; a separate keyboard/numpad Enter means
                    // the operator is confirming stop.
                    if (key.AtUtc - scan.LastCharUtc > ScannerEnterWindow)
                        command = () => controller.ConfirmStopAsync("operator");
                }
                else if (key.Key == (int)VirtualKey.Escape)
                    command = controller.CancelStop;

                // Every key while confirmation is pending is consumed, and a scan in progress is
                // dropped, so nothing reaches a bar code or a hotkey until the stop is confirmed
                // or cancelled.
                scan.Buffer.Clear();
            }

            // Manual entry mode (opened with the "manual" hotkey): the device behaves
            // like an ordinary keyboard - every key is typed, including digits that
            // would otherwise look like a bar code.
            else if (input.ManualEntry)
            {
                // Set for every key in manual mode, even ignored ones, so the UI redraws the
                // manual buffer after each key.
                emulationChanged = true;
                if (key.Key == (int)VirtualKey.Return)
                {
                    // Whitespace-only input closes the mode without sending a code.
                    var text = input.ManualBuffer.ToString().Trim();
                    input.ManualEntry = false;
                    input.ManualBuffer.Clear();
                    if (text.Length > 0)
                        command = () => controller.HandleScan(
                            text, CodeOrigin.Manual, key.AtUtc, "operator");
                }
                else if (key.Key == (int)VirtualKey.Escape)
                {
                    input.ManualEntry = false;
                    input.ManualBuffer.Clear();
                }
                else if (key.Key == (int)VirtualKey.Back)
                {
                    // Backspace on an empty buffer does nothing rather than going below zero.
                    if (input.ManualBuffer.Length > 0)
                        input.ManualBuffer.Length--;
                }
                else if (key.Key == (int)hotkeys.Stop && !key.IsRepeat)
                {
                    // A dedicated hardware stop button must reach the station even
                    // while someone is typing a manual code. Text input has no use
                    // for a bare Stop key, and other hotkeys still type normally.
                    input.ManualEntry = false;
                    input.ManualBuffer.Clear();
                    // This requests a stop and does not confirm it, so the next Enter or Escape is
                    // handled by the confirmation branch above.
                    command = () => controller.RequestStopAsync(false, source: "operator");
                }
                else if (key.Character is { } character && !char.IsControl(character) &&
                         input.ManualBuffer.Length < 64)
                    input.ManualBuffer.Append(character);
            }

            // A printable character is part of a scan, never a command.
            else if (key.Character is { } ch && !char.IsControl(ch))
            {
                // StartedUtc is the time of the first character and becomes the scan timestamp
                // passed to HandleScan.
                if (scan.Buffer.Length == 0)
                    scan.StartedUtc = key.AtUtc;
                // Characters past 128 are dropped, but LastCharUtc still moves, so an overlong
                // scan is cut short while still counting as one scan.
                if (scan.Buffer.Length < 128)
                    scan.Buffer.Append(ch);
                scan.LastCharUtc = key.AtUtc;
            }
            else if (key.Key == (int)VirtualKey.Return)
            {
                // An Enter with nothing buffered is ignored, for example a scanner suffix left
                // after its buffer was cleared by a long pause.
                if (scan.Buffer.Length == 0)
                    return true;
                var text = scan.Buffer.ToString();
                var spacing = scan.LastCharUtc - scan.StartedUtc;
                // The average gap is the span divided by the gaps between characters: 9 characters
                // over 400 ms gives 50 ms, which counts as a scan. A single character has no gaps
                // and always counts as scanned.
                var averageSpacing = text.Length > 1 ? spacing / (text.Length - 1) : TimeSpan.Zero;
                var startedUtc = scan.StartedUtc;
                scan.Buffer.Clear();

                // The capture callback is read once and then cleared, so only one scan is
                // captured. Typed text is not captured and falls through to command parsing or the
                // typed-text warning. Stations lock separately, so the read and the clear share
                // the router lock and two stations cannot both take the callback.
                Action<string>? capture = null;
                if (averageSpacing <= MaxScannerKeyGap)
                    using (_gate.EnterScope())
                        (capture, CaptureNextScan) = (CaptureNextScan, null);
                if (capture is not null)
                {
                    command = () => capture(text);
                }
                // @START/@STOP/@FINISH/@UNDO/@RETURN/@HOLD also work when
                // scanned, so worksheet helper rows can trigger commands without
                // adding new hardware keys. Ordinary bar codes still go below.
                else if (TryParseCommand(text, controller) is { } parsed)
                    command = parsed;
                else if (averageSpacing > MaxScannerKeyGap)
                    // Physical typing and scanner emulation should look the same.
                    // If a string arrives as ordinary keystrokes, tell the operator
                    // instead of either storing a wrong code or doing nothing.
                    command = () => controller.Say(MessageLevel.Warning, "msg.typedIgnored",
                        controller.Station.Hotkeys.ManualEntry);
                else
                    command = () => controller.HandleScan(text, CodeOrigin.Scanner, startedUtc, "operator");
            }
            else if (!key.IsRepeat)
            {
                // Any other key cancels a half-finished scan on this device; a command may follow.
                scan.Buffer.Clear();
                // Hotkeys are compared by virtual key code only. A key that matches none of them
                // only clears the scan buffer.
                if (key.Key == (int)hotkeys.Start)
                    command = () => controller.StartAsync("operator");
                else if (key.Key == (int)hotkeys.Stop)
                    command = () => controller.RequestStopAsync(false, source: "operator");
                else if (key.Key == (int)hotkeys.Finish)
                    command = () => controller.Finish("operator");
                else if (key.Key == (int)hotkeys.ManualEntry)
                {
                    input.ManualEntry = true;
                    input.ManualBuffer.Clear();
                    emulationChanged = true;
                }
                else if (key.Key == (int)hotkeys.Undo)
                    command = () => controller.Undo("operator");
                else if (key.Key == (int)hotkeys.ToggleReturn)
                    command = () => controller.ToggleReturnMode("operator");
                else if (key.Key == (int)hotkeys.Hold)
                    command = () => controller.ToggleHold("operator");
            }
        }

        // Listeners and commands are called outside any lock, in that order, so the UI sees the
        // new manual state before the command runs.
        if (emulationChanged)
            StationInputChanged?.Invoke(input.Controller.StationId);
        command?.Invoke();
        return true;
    }

    // Accumulates one device's scan: characters, the first character's arrival
    // time, and the time of the last character. Held in a reference type so
    // updating it needs no write-back through a dictionary indexer.
    private sealed class ScanState
    {
        public StringBuilder Buffer { get; } = new();
        public DateTimeOffset StartedUtc { get; set; }
        public DateTimeOffset LastCharUtc { get; set; }
    }

    /// <summary>
    /// Per-station input state: the scan buffers of every device assigned
    /// to the station plus flags for manual entry mode.
    /// </summary>
    private sealed class StationInput(StationController controller)
    {
        /// <summary>
        /// Each device has its own scan state, so two scanners on one station can scan at the same
        /// time without mixing their characters.
        /// </summary>
        private readonly Dictionary<string, ScanState> _scans =
            new(StringComparer.OrdinalIgnoreCase);

        public StationController Controller { get; } = controller;
        /// <summary>
        /// Creates a state the first time a device is seen. Entries are never removed while this
        /// StationInput exists.
        /// </summary>
        public ScanState ForDevice(string deviceId)
        {
            if (!_scans.TryGetValue(deviceId, out var state))
            {
                state = new ScanState();
                _scans[deviceId] = state;
            }
            return state;
        }
        public bool ManualEntry { get; set; }
        public StringBuilder ManualBuffer { get; } = new();
    }

    /// <summary>
    /// Largest average gap between keystrokes for which a string still counts
    /// as scanned; slower input counts as typed by hand.
    /// </summary>
    public static readonly TimeSpan MaxScannerKeyGap = TimeSpan.FromMilliseconds(60);

    /// <summary>
    /// A pause this long also ends an unfinished scan. 500 ms is well above the
    /// gap between a scanner's keystrokes but short enough that a hesitating
    /// operator retyping the same code is unaffected.
    /// </summary>
    public static readonly TimeSpan MaxScanPause = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// A Return arriving right after ordinary scanner keystrokes belongs to the
    /// barcode. A Return after a quiet keyboard gap may be the stop confirmation.
    /// </summary>
    public static readonly TimeSpan ScannerEnterWindow = TimeSpan.FromMilliseconds(150);

    internal static Action? TryParseCommand(string text, StationController c) =>
        text.Trim().ToUpperInvariant() switch
        {
            "@START" => () => c.StartAsync("operator"),
            "@STOP" => () => c.RequestStopAsync(false, source: "operator"),
            "@FINISH" => () => c.Finish("operator"),
            "@UNDO" => () => c.Undo("operator"),
            "@RETURN" => () => c.ToggleReturnMode("operator"),
            "@HOLD" => () => c.ToggleHold("operator"),
            _ => null
        };
}
