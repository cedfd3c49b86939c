using BriveRel.Runtime;

namespace BriveRel.Testing;

/// <summary>
/// Deterministic clock for tests — starts at a fixed instant and only moves via <see cref="AdvanceTimeAsync"/> or <see cref="SetUtcNow"/>.
/// </summary>
public sealed class VirtualClockPort : IClockPort
{
    /// <summary>
    /// The start instant is fixed so every test run sees the same timestamps.
    /// </summary>
    private DateTimeOffset _utcNow = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public DateTimeOffset UtcNow => _utcNow;

    /// <summary>
    /// Time never moves on its own; a negative delta moves the clock backwards.
    /// </summary>
    public Task<DateTimeOffset> AdvanceTimeAsync(TimeSpan delta)
    {
        _utcNow = _utcNow.Add(delta);
        return Task.FromResult(_utcNow);
    }

    public void SetUtcNow(DateTimeOffset instant) => _utcNow = instant;
}
