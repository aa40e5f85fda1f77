/*
 * Whether a package session counts as packing or as a return.
 */
namespace PackingEvidence.Core.Model;

public enum PackageMode
{
    Pack,
    Return,
}
