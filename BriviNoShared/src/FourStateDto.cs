/*
 * Carries one game's id, action list, millisecond clocks and finished flag.
 */
namespace BriviNo.Shared;

public sealed record FourStateDto(Guid GameId, IReadOnlyList<string> Actions, long[] ClockMs, bool Over);
