using System.Media;

namespace PackingEvidence.App.Services;

/// <summary>The station's beeps, in the sounds Windows is set to, so they can be told apart by ear.</summary>
public static class Sounds
{
    public static void PlayAccept() => SystemSounds.Asterisk.Play();

    public static void PlayError() => SystemSounds.Hand.Play();
}
