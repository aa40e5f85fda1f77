/*
 * Whether a code came from a scanner or was typed by hand.
 */
namespace PackingEvidence.Core.Model;

public enum CodeOrigin
{
    Scanner,
    Manual,
}
