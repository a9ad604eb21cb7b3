// Stand-in for the Godot engine: RandomNumberGenerator, a seedable generator (same seed, same sequence).
namespace Godot;

public partial class RandomNumberGenerator : RefCounted
{
    ulong _seed;
    Random _rng = new();

    public ulong Seed
    {
        get => _seed;
        set { _seed = value; _rng = new Random(unchecked((int)(value ^ (value >> 32)))); }
    }

    public void Randomize() => Seed = (ulong)Random.Shared.NextInt64();
    public uint Randi() => (uint)_rng.NextInt64(0, 1L << 32);

    /// <summary>A float in [0, 1].</summary>
    public float Randf() => _rng.NextSingle();
    public float RandfRange(float from, float to) => from + Randf() * (to - from);

    /// <summary>Normally distributed (Box-Muller).</summary>
    public float Randfn(float mean = 0f, float deviation = 1f)
    {
        double u1 = 1.0 - _rng.NextDouble(), u2 = _rng.NextDouble();
        return mean + deviation * (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2));
    }

    /// <summary>An int in [from, to], both ends included.</summary>
    public int RandiRange(int from, int to) => from <= to ? _rng.Next(from, to + 1) : _rng.Next(to, from + 1);
}
