using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Maintenance;

// Shell until "Crash recovery, backup, retention" lands.
public sealed class BackupService(AppConfig config, EvidenceIndex index, ISystemClock clock, Action<string> log)
{
    public DateTimeOffset? LastSuccessUtc { get; private set; }
    public string? LastError { get; private set; }
    public void RunIfDue() { }
    public BackupResult RunNow() => throw new NotImplementedException();
}
