// Stand-in for the Godot engine: audio streams and PackedScene. Plain holders with no decoder:
// a WAV stream knows its length from its data, the others report a short nominal length.
namespace Godot;

public partial class AudioStream : Resource
{
    /// <summary>Seconds the stream plays; used by AudioStreamPlayer to raise Finished.</summary>
    internal virtual double Seconds => 3.0;
    /// <summary>A looping stream never finishes.</summary>
    internal virtual bool Loops => false;
}

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long { Format8Bits = 0, Format16Bits = 1, ImaAdpcm = 2, Qoa = 3 }
    public enum LoopModeEnum : long { Disabled = 0, Forward = 1, PingPong = 2, Backward = 3 }

    public byte[] Data { get; set; } = [];
    public FormatEnum Format { get; set; } = FormatEnum.Format8Bits;
    public LoopModeEnum LoopMode { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }

    internal override bool Loops => LoopMode != LoopModeEnum.Disabled;
    internal override double Seconds
    {
        get
        {
            double bytesPerFrame = Format switch { FormatEnum.Format8Bits => 1, FormatEnum.Format16Bits => 2, _ => 0.5 } * (Stereo ? 2 : 1);
            return MixRate <= 0 ? 0 : Data.Length / bytesPerFrame / MixRate;
        }
    }
}

public partial class AudioStreamMP3 : AudioStream
{
    public bool Loop { get; set; }
    internal override bool Loops => Loop;
}

public partial class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }
    internal override bool Loops => Loop;
}

/// <summary>No scene files are parsed here; a PackedScene instantiates what its builder makes.</summary>
public partial class PackedScene : Resource
{
    public enum GenEditState : long { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }

    /// <summary>Set by whatever creates the scene (a loader); null means the scene is empty.</summary>
    internal Func<Node>? Builder { get; set; }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
        => Builder?.Invoke() as T ?? throw new InvalidOperationException("PackedScene has no content to instantiate.");
}
