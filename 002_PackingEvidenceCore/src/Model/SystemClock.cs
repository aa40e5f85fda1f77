/*
 * Supplies the real current UTC time through ISystemClock, using one shared stateless instance.
 */
using System;

namespace PackingEvidence.Core.Model;

/// <summary>Wall-clock implementation of <see cref="ISystemClock"/>.</summary>
public sealed class SystemClock : ISystemClock
{
    public static readonly SystemClock Instance = new();
    /// <summary>
    /// Reads the system clock anew on each access, so successive reads can differ.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
