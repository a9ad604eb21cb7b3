// Stand-in for the Godot engine: AudioStreamPlayer. No sound is made; a played stream "ends"
// after its length (a WAV's from its data, others after a short nominal time) and Finished fires.
namespace Godot;

public partial class AudioStreamPlayer : Node
{
    private bool _playing;
    private double _position;

    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public bool StreamPaused { get; set; }

    public event Action? Finished;

    public void Play(float fromPosition = 0f)
    {
        if (Stream == null) return;
        _position = fromPosition;
        _playing = true;
    }

    public void Stop() { _playing = false; _position = 0; }

    /// <summary>Advances the play position with frame time; a non-looping stream that reaches its end finishes.</summary>
    public override void _Process(double delta)
    {
        if (!_playing || StreamPaused || Stream == null) return;
        _position += delta * Math.Max(PitchScale, 0.01f);
        if (Stream.Loops || _position < Stream.Seconds) return;
        _playing = false;
        _position = 0;
        Finished?.Invoke();
    }
}
