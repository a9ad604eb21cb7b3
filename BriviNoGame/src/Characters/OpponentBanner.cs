/*
 * Shows the opponent's name in a large label and an optional rating in a smaller one below it,
 * both turned to face the camera around the vertical axis. Build creates the labels, and the
 * setters do nothing before it runs. Each frame the node bobs gently.
 */
using Godot;
using BriviNo.Game.UI;
namespace BriviNo.Game.Characters;

public partial class OpponentBanner : Node3D
{
    Label3D _name, _elo;
    float _t;

    public void Build(World.ThemeDef th, string name, int? elo)
    {
        Name = "OpponentBanner";
        Position = new Vector3(0, 2.6f, -7.2f);
        // The theme's UI colour is moved 20% toward white, then scaled by 1.3 so it reads
        // brighter.
        _name = new Label3D { Text = name, FontSize = 128, PixelSize = 0.006f,
            Modulate = new Color(th.Ui).Lerp(Colors.White, 0.2f) * 1.3f,
            OutlineSize = 14, OutlineModulate = new Color(0, 0, 0, 0.6f), Shaded = false,
            Font = Ui.TitleFont };
        _name.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        _name.Billboard = BaseMaterial3D.BillboardModeEnum.FixedY;
        _elo = new Label3D { Text = "", FontSize = 48, PixelSize = 0.006f,
            Position = new Vector3(0, -0.55f, 0),
            Modulate = new Color(1, 1, 1, 0.8f),
            OutlineSize = 8, OutlineModulate = new Color(0, 0, 0, 0.6f), Shaded = false,
            Font = Ui.BodyFont };
        _elo.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        _elo.Billboard = BaseMaterial3D.BillboardModeEnum.FixedY;
        AddChild(_name); AddChild(_elo);
        SetRating(elo);
    }

    public void SetOpponentName(string name)
    {
        if (_name != null) _name.Text = name;
    }
    public void SetRating(int? elo)
    {
        if (_elo != null) _elo.Text = elo is int e ? $"Elo {e}" : "";
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // The bob has a period of about 7.9 seconds and swings 0.04 around 2.6. This overwrites
        // the position Build sets, so moving the banner means changing both.
        Position = new Vector3(0, 2.6f + Mathf.Sin(_t * 0.8f) * 0.04f, -7.2f);
    }
}
