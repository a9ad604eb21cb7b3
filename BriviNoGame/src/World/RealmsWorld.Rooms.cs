/*
 * Toggles the hand rig, and attaches or removes the room dome, then adjusts fog for the room.
 * ApplyRoom replaces any current dome, and ApplyHallLook, also run by ApplyTheme, reads the new
 * dome and the current environment.
 */
using Godot;
using System.Linq;
using BriviNo.Core.Rules;
using BriviNo.Game.Characters;
using BriviNo.Game.Core;
using BriviNo.Game.World.Rooms;

namespace BriviNo.Game.World;

public partial class RealmsWorld : Node3D
{
    public void SetHands(bool on)
    {
        _handsOn = on;
        Hands.Visible = on;
        if (!on) Hands.Park();
    }

    public RoomDef Room { get; private set; }

    /// <summary>The dome beyond the lip; null leaves the room as it was.
    /// Returns whether the answer actually changed what's on screen.</summary>
    public bool ApplyRoom(string roomId)
    {
        // An id that is not found, or whose image is neither computed nor a loadable resource,
        // leaves no room.
        var d = Rooms.RoomLibrary.Find(roomId);
        if (d != null && !Rooms.RoomLibrary.Computed(d) && !Godot.ResourceLoader.Exists(d.ImagePath))
            d = null; // an image from another build we don't have
        bool was = Room != null;
        Room = d;
        _roomNode?.QueueFree();
        _roomNode = null;
        if (d != null)
        {
            _roomNode = new RoomDome();
            // -9.42 is used as the column top when no board has been built yet.
            _roomNode.Build(d, Board?.ColumnTop ?? -9.42f,
                _env.Environment?.TonemapExposure ?? 1f);
            AddChild(_roomNode);
        }
        ApplyHallLook();
        // True only when a room appears or disappears; swapping one room for another returns
        // false.
        return was != (Room != null);
    }

    private void ApplyHallLook()
    {
        var env = _env?.Environment;
        if (env == null || Theme == null) return;
        bool hall = _roomNode?.HasHall == true;
        // A hall stands well out beyond the lip, and the fog that suits a
        // room's walls would swallow it, so with a hall the fog recedes.
        env.FogDensity = Theme.FogDensity * 0.4f * (hall ? .05f : 1);
        // Volumetric fog only for a hall whose profile ships fog volumes,
        // and never on the Performance setting.
        bool vol = hall && _roomNode.HasFogVolumes
                   && App.I.Settings.Quality != "Performance";
        env.VolumetricFogEnabled = vol;
        if (vol)
        {
            // The density comes from the profile's fog volumes, not the
            // global setting.
            env.VolumetricFogDensity = 0f;
            env.VolumetricFogLength = 640f;
            env.VolumetricFogDetailSpread = 2.5f;
            env.VolumetricFogAnisotropy = 0.55f;
            env.VolumetricFogAlbedo = new Color("#efe2d0");
            env.VolumetricFogTemporalReprojectionEnabled = true;
        }
    }
}
