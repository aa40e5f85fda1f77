using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using PackingEvidence.Core.Input;

namespace PackingEvidence.App.Interop;

/// <summary>
/// Reads every keyboard through Raw Input, so each key is known by the device that sent it,
/// whichever window has the focus.
/// </summary>
public sealed class RawInputSink : IDisposable
{
    private const int WmInput = 0x00FF;
    private const uint RidInput = 0x10000003;
    private const uint RidiDeviceName = 0x20000007;
    private const uint RimTypeKeyboard = 1;
    private const uint RidevRemove = 0x00000001;
    private const uint RidevInputSink = 0x00000100;
    private const ushort RiKeyBreak = 0x01;
    private const ushort UsagePageGeneric = 0x01;
    private const ushort UsageKeyboard = 0x06;
    // 0xFF is the extra half of an escaped scan code, not a key of its own.
    private const int FakeKey = 0xFF;
    private static readonly IntPtr HwndMessage = new(-3);

    private readonly HwndSource _window;
    // Keyed by device path, so each scanner or keypad has its own Shift and Caps Lock: a Caps Lock
    // pressed at one station does not change the codes another station scans.
    private readonly Dictionary<string, KeyboardState> _devices = new(StringComparer.OrdinalIgnoreCase);

    public RawInputSink()
    {
        // A message-only window is never shown; with the input sink flag it gets the keys even
        // while another window or program has the focus.
        _window = new HwndSource(new HwndSourceParameters("PackingEvidence.RawInput")
        {
            ParentWindow = HwndMessage,
            WindowStyle = 0,
        });
        _window.AddHook(WndProc);
        if (!Register(RidevInputSink, _window.Handle))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public event Action<DeviceKey>? KeyDown;

    public void Dispose()
    {
        Register(RidevRemove, IntPtr.Zero);
        _window.RemoveHook(WndProc);
        _window.Dispose();
    }

    private static bool Register(uint flags, IntPtr target)
    {
        var device = new RawInputDevice
        {
            UsagePage = UsagePageGeneric,
            Usage = UsageKeyboard,
            Flags = flags,
            Target = target,
        };
        return RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RawInputDevice>());
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Left unhandled, so DefWindowProc still frees the raw input.
        if (msg == WmInput)
            Read(lParam);
        return IntPtr.Zero;
    }

    private void Read(IntPtr rawInput)
    {
        var headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
        uint size = 0;
        GetRawInputData(rawInput, RidInput, IntPtr.Zero, ref size, headerSize);
        if (size == 0)
            return;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(rawInput, RidInput, buffer, ref size, headerSize) != size)
                return;
            var header = Marshal.PtrToStructure<RawInputHeader>(buffer);
            // Injected keys (on-screen keyboard, remote desktop) come from no device, so no
            // station can own them.
            if (header.Type != RimTypeKeyboard || header.Device == IntPtr.Zero)
                return;
            var keyboard = Marshal.PtrToStructure<RawKeyboard>(buffer + (int)headerSize);
            if (keyboard.VKey == FakeKey || DeviceName(header.Device) is not { } deviceId)
                return;
            OnKey(deviceId, keyboard.VKey, (keyboard.Flags & RiKeyBreak) == 0);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private void OnKey(string deviceId, int vk, bool down)
    {
        if (!_devices.TryGetValue(deviceId, out var state))
            _devices[deviceId] = state = new KeyboardState();
        if (!down)
        {
            state.Down.Remove(vk);
            return;
        }
        // A key that is down again without having come up is the keyboard's auto-repeat.
        var repeat = !state.Down.Add(vk);
        if (vk == (int)VirtualKey.CapsLock)
        {
            if (!repeat)
                state.CapsLock = !state.CapsLock;
            return;
        }
        // Shift only changes what the next key types. Passed on alone it would count as "another
        // key" and end a scan half-way through a capital letter.
        if (vk == (int)VirtualKey.Shift)
            return;
        var shift = state.Down.Contains((int)VirtualKey.Shift);
        // The message time, not the time it is read here: a busy UI thread would otherwise make
        // slow typing look as fast as a scanner.
        var at = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(unchecked(Environment.TickCount - GetMessageTime()));
        KeyDown?.Invoke(new DeviceKey(deviceId, vk, UsLayout.ToChar(vk, shift, state.CapsLock), repeat, at));
    }

    /// <summary>The device's interface path, e.g. \\?\HID#VID_05E0&amp;PID_1200#...#{GUID}.</summary>
    private static string? DeviceName(IntPtr device)
    {
        uint chars = 0;
        GetRawInputDeviceInfo(device, RidiDeviceName, IntPtr.Zero, ref chars);
        if (chars == 0)
            return null;
        var buffer = Marshal.AllocHGlobal((int)chars * sizeof(char));
        try
        {
            var copied = GetRawInputDeviceInfo(device, RidiDeviceName, buffer, ref chars);
            return copied is > 0 and < uint.MaxValue ? Marshal.PtrToStringUni(buffer) : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private sealed class KeyboardState
    {
        public HashSet<int> Down { get; } = [];
        public bool CapsLock { get; set; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawKeyboard
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")]
    private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, IntPtr data, ref uint size);

    [DllImport("user32.dll")]
    private static extern int GetMessageTime();
}
