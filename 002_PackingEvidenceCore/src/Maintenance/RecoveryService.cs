using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Maintenance;

// Shell until "Crash recovery, backup, retention" lands.
public sealed class RecoveryService(AppConfig config, EvidenceIndex index, ISystemClock clock, Action<string> log)
{
    public RecoveryReport Run(bool verify) => new(0, 0, 0);
}
