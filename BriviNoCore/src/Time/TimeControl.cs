/*
 * Defines a base-plus-increment time control and its presets. It parses and prints controls as
 * minutes+increment and picks a rating category from an estimated game length.
 */
using System.Globalization;
using BriviNo.Core.Rating;

namespace BriviNo.Core.Time;

/// <summary>Base time in seconds plus increment in seconds.</summary>
public readonly record struct TimeControl(int BaseSeconds, int IncrementSeconds)
{
    public static readonly TimeControl Bullet1 = new(60, 0);
    public static readonly TimeControl Blitz3 = new(180, 2);
    public static readonly TimeControl Blitz5 = new(300, 0);
    public static readonly TimeControl Rapid10 = new(600, 5);
    public static readonly TimeControl Rapid15 = new(900, 10);
    public static readonly TimeControl Classical30 = new(1800, 0);

    public static readonly TimeControl[] Presets =
        { Bullet1, Blitz3, Blitz5, Rapid10, Rapid15, Classical30 };

    /// <summary>
    /// The estimate adds sixty increments to the base. Blitz3 gives 180 + 120 = 300 seconds and
    /// falls in Blitz, while Rapid10 gives 900 and falls in Rapid.
    /// </summary>
    public int EstimatedSeconds => BaseSeconds + 60 * IncrementSeconds;

    public RatingCategory Category => EstimatedSeconds switch
    {
        < 180 => RatingCategory.Bullet,
        <= 600 => RatingCategory.Blitz,
        < 3600 => RatingCategory.Rapid,
        _ => RatingCategory.Classical,
    };

    public override string ToString() =>
        $"{(BaseSeconds / 60.0).ToString(CultureInfo.InvariantCulture)}+{IncrementSeconds}";

    public static TimeControl Parse(string s)
    {
        string[] p = s.Split('+');
        // Minutes may be fractional, so "0.5+0" gives 30 seconds, and with no '+' the increment is
        // 0.
        int min = (int)(double.Parse(p[0], CultureInfo.InvariantCulture) * 60);
        int inc = p.Length > 1 ? int.Parse(p[1]) : 0;
        return new TimeControl(min, inc);
    }
}
