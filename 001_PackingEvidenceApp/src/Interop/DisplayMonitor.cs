namespace PackingEvidence.App.Interop;

/// <summary>One screen: its device name (\\.\DISPLAY2) as saved in the setup, and its label there.</summary>
public sealed record DisplayMonitor(string DeviceName, bool Primary, string Label);
