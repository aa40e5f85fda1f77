/*
 * Asks for one package's footage in a preset, written to OutputPath.
 */
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Evidence;

public sealed record ExportRequest(PackageSession Package, ExportPreset Preset, string OutputPath, bool EvidencePack);
