using PackingEvidence.Core.Input;

namespace PackingEvidence.Core.Config;

/// <summary>The keys of a station's keypad; the function keys a USB scanner never sends.</summary>
public sealed class StationHotkeys
{
    public VirtualKey Start { get; set; } = VirtualKey.F1;
    public VirtualKey Stop { get; set; } = VirtualKey.F2;
    public VirtualKey Finish { get; set; } = VirtualKey.F3;
    public VirtualKey ManualEntry { get; set; } = VirtualKey.F4;
    public VirtualKey Undo { get; set; } = VirtualKey.F5;
    public VirtualKey ToggleReturn { get; set; } = VirtualKey.F6;
    public VirtualKey Hold { get; set; } = VirtualKey.F7;
}
