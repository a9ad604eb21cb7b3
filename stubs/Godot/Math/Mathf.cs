// Stand-in for the Godot engine: Mathf, the engine's float/double math helpers (computed for real).
namespace Godot;

public static class Mathf
{
    public const float Pi = 3.14159265358979f;
    public const float Tau = 6.28318530717959f;
    public const float E = 2.71828182845905f;
    public const float Epsilon = 1e-06f;
    public const float Inf = float.PositiveInfinity;
    public const float NaN = float.NaN;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static double Tan(double s) => Math.Tan(s);
    public static float Asin(float s) => MathF.Asin(s);
    public static float Acos(float s) => MathF.Acos(s);
    public static float Atan(float s) => MathF.Atan(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static double Exp(double s) => Math.Exp(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static double Ceil(double s) => Math.Ceiling(s);
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int FloorToInt(double s) => (int)Math.Floor(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int CeilToInt(double s) => (int)Math.Ceiling(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Math.Sign throws an ArithmeticException for NaN, so this stub throws there, unlike Godot,
    /// whose Mathf.Sign returns 1 for NaN because it checks only for zero and for less than zero.
    /// </summary>
    public static int Sign(float s) => Math.Sign(s);
    public static int Sign(int s) => Math.Sign(s);

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;

    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);

    /// <summary>Shortest signed angle from <paramref name="from"/> to <paramref name="to"/>, in [-Pi, Pi).</summary>
    public static float AngleDifference(float from, float to)
    {
        float d = (to - from) % Tau;
        return 2f * d % Tau - d;
    }

    public static double AngleDifference(double from, double to)
    {
        double d = (to - from) % (2 * Math.PI);
        return 2 * d % (2 * Math.PI) - d;
    }

    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;
    public static double LerpAngle(double from, double to, double weight) => from + AngleDifference(from, to) * weight;

    // 20 / ln(10) and its inverse.
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
    public static double LinearToDb(double linear) => Math.Log(linear) * 8.685889638065037;
    public static float DbToLinear(float db) => MathF.Exp(db * 0.11512925464970229f);

    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        return IsZeroApprox(range) ? min : value - range * MathF.Floor((value - min) / range);
    }

    public static int Wrap(int value, int min, int max)
    {
        int range = max - min;
        return range == 0 ? min : min + ((value - min) % range + range) % range;
    }

    public static float PosMod(float a, float b) { float c = a % b; return c < 0 && b > 0 || c > 0 && b < 0 ? c + b : c; }
    public static int PosMod(int a, int b) { int c = a % b; return c < 0 && b > 0 || c > 0 && b < 0 ? c + b : c; }
    public static float MoveToward(float from, float to, float delta) => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        float x = Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = Epsilon * Math.Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return Math.Abs(a - b) < tolerance;
    }

    public static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;
}
