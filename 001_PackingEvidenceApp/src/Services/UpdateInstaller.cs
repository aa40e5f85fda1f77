using System.Diagnostics;
using System.Globalization;
using System.IO;
using PackingEvidence.Core.Updates;

namespace PackingEvidence.App.Services;

/// <summary>
/// Puts a staged build in place. The running program cannot overwrite its own files, so the
/// staged copy is started to do it once this one has exited.
/// </summary>
public static class UpdateInstaller
{
    // One try a second: a minute is ample for the old program to stop its recorders and exit.
    private const int Tries = 60;
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(1);

    public static void Launch(string readyFolder)
    {
        var installFolder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var psi = new ProcessStartInfo(Path.Combine(readyFolder, UpdateService.ExeName))
        {
            UseShellExecute = false,
            WorkingDirectory = readyFolder,
        };
        psi.ArgumentList.Add("--finish-update");
        psi.ArgumentList.Add(installFolder);
        psi.ArgumentList.Add(Tries.ToString(CultureInfo.InvariantCulture));
        Process.Start(psi);
    }

    /// <summary>Runs in the staged build: copies it over <paramref name="folder"/> and starts the result.</summary>
    public static int Finish(string folder, int tries)
    {
        var staged = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var exitCode = 0;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                CopyTree(staged, folder);
                break;
            }
            // The old program holds its files until it has exited.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (attempt >= tries)
                {
                    // Marked failed so the next start does not install the same build again, and
                    // again; the program is still started so the stations are not left without it.
                    File.AppendAllText(Path.Combine(VersionFolder(staged), UpdateService.FailedMarker),
                        DateTimeOffset.UtcNow + " " + e.Message + Environment.NewLine);
                    exitCode = 1;
                    break;
                }
                Thread.Sleep(RetryEvery);
            }
        }
        Process.Start(new ProcessStartInfo(Path.Combine(folder, UpdateService.ExeName))
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
        });
        return exitCode;
    }

    /// <summary>
    /// The staged version's own folder, the one holding ready.json, where the updater looks for
    /// the failed marker; the exe may sit in a subfolder of it.
    /// </summary>
    private static string VersionFolder(string staged)
    {
        for (var dir = new DirectoryInfo(staged); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, UpdateService.ReadyMarker)))
                return dir.FullName;
        }
        return staged;
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.GetDirectories(from))
            CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
