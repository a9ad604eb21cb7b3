/*
 * Builds and animates the backdrop around the board as children of one Node3D. Build picks one of
 * two paths: a sky room (BuildSky), or a dome, world or four-wall shell followed by the dais,
 * column, floor, optional hall or living-world content, mist, plumes, rays, particles and fire.
 * BuildWalls must run before BuildWallFloor, because it fills the wall textures that the floor
 * reads. Animated pieces register closures in _updates, and _Process passes them the accumulated
 * time each frame while it ramps the shared fade parameter over 1.2 seconds. SetExposure and
 * SetColumnTop can be called after Build to retune brightness and the column height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;
using BriviNo.Game.Core;
using BriviNo.Game.World.Rooms.Halls;

namespace BriviNo.Game.World.Rooms
{
    public partial class RoomDome : Node3D
    {
        /// <summary>
        /// Y of the floor that the column stands on. It starts at the Floor constant, and BuildSky
        /// moves it to the board's floor so SetColumnTop measures from the right plane.
        /// </summary>
        private float _floor = Floor;
        /// <summary>
        /// Dome radius, and the far limit ToWorld uses when it maps sky points into the room. Build
        /// and BuildSky raise it to 440 before any geometry is built, so the mesh and the plume and
        /// ray positions all use the same value.
        /// </summary>
        private float R = 140.0f;
        public bool HasHall { get; private set; }
        /// <summary>
        /// True only for the theatre hall; it reads the private room reference, which stays null
        /// until Build runs.
        /// </summary>
        public bool HasFogVolumes => _room?.Hall == "theatre";
        /// <summary>
        /// Materials of walls two to four. Wall one shares _dome, so fade and brightness changes
        /// reach it through that field, and these need their own loop.
        /// </summary>
        private readonly System.Collections.Generic.List<ShaderMaterial> _wallMats = new();
        /// <summary>
        /// Per-wall textures, with null where the file is absent. BuildWalls fills them and
        /// BuildWallFloor reads them.
        /// </summary>
        private readonly Texture2D[] _wallTex = new Texture2D[4];
        private RoomDef _room;
        private ShaderMaterial _dome;
        private float _t;
        private float _fade;
        private MeshInstance3D _column;
        private MeshInstance3D _columnBase;
        private ShaderMaterial _floorMat;
        private ShaderMaterial _skyFloor;
        public RoomDef Room { get; private set; } = RoomLibrary.All[0];
        /// <summary>
        /// Center sits exactly 12 units above Floor, which is the 12 that ToWorld and DomeMesh use
        /// as the ground depth under the dome centre.
        /// </summary>
        private const float Lift = 0.364f, Center = Floor + 12.0f, Floor = -12.636f;
        private const float SkyGain = 1.0f, SkyPlatform = 90.0f;
        /// <summary>
        /// Per-frame callbacks, each given the total seconds since the node started processing, not
        /// the frame delta.
        /// </summary>
        private readonly System.Collections.Generic.List<Action<float>> _updates = new();
        private static readonly Shader DomeShader = GD.Load<Shader>("res://Shaders/Rooms/room_dome.gdshader");
        private static readonly Shader MistShader = GD.Load<Shader>("res://Shaders/Rooms/room_mist.gdshader");
        private static readonly Shader GroundShader = GD.Load<Shader>("res://Shaders/Rooms/room_ground_mist.gdshader");
        private static readonly Shader DaisShader = GD.Load<Shader>("res://Shaders/Rooms/room_dais.gdshader");
        private static readonly Shader PlumeShader = GD.Load<Shader>("res://Shaders/Rooms/room_plume.gdshader");
        private static readonly Shader RayShader = GD.Load<Shader>("res://Shaders/Rooms/room_ray.gdshader");
        private static readonly Shader FlameShader = GD.Load<Shader>("res://Shaders/Rooms/room_flame.gdshader");
        private static readonly Shader HaloShader = GD.Load<Shader>("res://Shaders/Rooms/room_halo.gdshader");
        private static readonly Shader WallShader = GD.Load<Shader>("res://Shaders/Rooms/room_wall.gdshader");
        /// <summary>
        /// Cache shared by every instance, keyed by radius, so rooms of the same size reuse one
        /// dome mesh (only 140 and 440 occur here).
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<float, ArrayMesh> _domeMeshes = new();
        /// <summary>
        /// Called once, after the node is created, with the room definition, the height of the
        /// column top and the current exposure. Every field that _Process and SetExposure touch is
        /// set here or in the methods it calls.
        /// </summary>
        public void Build(RoomDef room, float columnTop, float exposure)
        {
            Room = room; Name = "Room_" + room.Id; _room = room;
            // Sky rooms skip everything below: no walls, mist, plumes, particles or fire are built
            // for them.
            if (room.SkyRoom > 0) { BuildSky(room, columnTop, exposure); return; }
            bool walls = RoomLibrary.HasWalls(room);
            // A room's World feeds the sky and floor shaders only when the room has no walls. For
            // walled rooms it is read again further down, but only for its light list.
            World.Rooms.Halls.WorldDef world = walls ? null : room.World;
            HasHall = room.Hall != null || world != null | walls;
            // Any hall, world or walled room gets the large 440 radius; _Ready then extends the
            // camera far plane to 1200.
            if (HasHall) R = 440.0f;
            Color col = new(room.Color);
            Texture2D picture = (!walls && ResourceLoader.Exists(room.ImagePath)) ? GD.Load<Texture2D>(room.ImagePath) : null;
            // Shader priority: walls first, then world, then a named procedural shader, then the
            // default dome shader.
            _dome = new ShaderMaterial { Shader = walls ? WallShader : (world != null ? GD.Load<Shader>("res://Shaders/Rooms/room_world.gdshader")
                : room.Procedural is string p ? GD.Load<Shader>("res://Shaders/Rooms/room_" + p + ".gdshader") : DomeShader) };
            bool performance = App.I.Settings.Quality == "Performance";
            if (world != null) { world.ApplySky(_dome); _dome.SetShaderParameter("quality", performance ? 3 : 6); }
            _dome.SetShaderParameter("map", picture); _dome.SetShaderParameter("sky", room.Sky); _dome.SetShaderParameter("water", room.Water);
            _dome.SetShaderParameter("haze", room.Haze); _dome.SetShaderParameter("fog_col", ToVec(col) * 0.18f * room.Fog);
            _dome.SetShaderParameter("haze_col", col.Lerp(new Color("#e6e8ee"), 0.62f));
            // Brightness is the inverse of exposure with exposure floored at 0.5, so it never
            // exceeds 2. For example, exposure 2 gives 0.5 and exposure 0.25 gives 2. Fade starts
            // at 0 and _Process raises it.
            _dome.SetShaderParameter("fade", 0.0f); _dome.SetShaderParameter("brightness", 1.0f / Math.Max(0.5f, exposure));
            if (walls) BuildWalls(room, exposure, col);
            else
            {
                // The dome is centred 12 units above the floor, and its lower half is flattened
                // onto the floor plane by DomeMesh. It is turned 90 degrees about Y, and the large
                // cull margin keeps it from being culled when the camera is inside it.
                var dome = new MeshInstance3D { Mesh = DomeMesh(R), MaterialOverride = _dome, Name = "Dome", Position = new Vector3(0, Center, 0), RotationDegrees = new Vector3(0, SkyPlatform, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 400.0f };
                AddChild(dome);
            }
            var dais = new ShaderMaterial { Shader = DaisShader };
            dais.SetShaderParameter("tint", ToVec(col) * 0.25f);
            // The dais sits 0.03 above the floor, higher than the 0.02 floor planes, so the two
            // surfaces do not share a depth.
            AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(30, 30) }, MaterialOverride = dais, Position = new Vector3(0, Floor + 0.03f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "Dais" });
            var column = new StandardMaterial3D { AlbedoColor = new Color("#0b0a0a"), Metallic = 0.5f, Roughness = 0.5f };
            _column = new MeshInstance3D { MaterialOverride = column, Name = "Column" };
            _columnBase = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 3.6f, BottomRadius = 3.9f, Height = 0.5f, RadialSegments = 48 }, MaterialOverride = column, Position = new Vector3(0, Floor + 0.25f, 0), Name = "ColumnBase" };
            AddChild(_column);
            AddChild(_columnBase);
            // Needs _column and _columnBase to exist already; otherwise SetColumnTop returns
            // without doing anything.
            SetColumnTop(columnTop);
            // Floor choice mirrors the shell choice: a wall-fed floor for walled rooms, a world
            // floor tuned by the world definition, or a named style. Rooms with none of these get
            // no floor plane.
            if (walls) BuildWallFloor(room, exposure);
            else if (world != null) { BuildFloor("world", picture); world.ApplyFloor(_floorMat); _floorMat.SetShaderParameter("refl_quality", performance ? 2 : 3); }
            else if (room.Floor is string style) BuildFloor(style, picture);
            if (room.Hall == "theatre") TheatreHall.Build(this, Floor);
            if (room.Hall == "void") VoidHall.Build(this, Floor);
            if (world != null)
            {
                // The seed comes from the room id: its length times 31 plus the code of its first
                // character, so "ab" gives 2*31+97 = 159.
                LivingWorld.Build(this, Floor, world, room.Id.Length * 31 + room.Id[0]);
            }
            if (walls && room.World is WorldDef cave)
            {
                for (int i = 0; i < cave.Lights.Length; i++)
                {
                    var (c, s) = cave.Lights[i];
                    // Angles step by 2.6 radians from 2.3, which spreads the cave lights around a
                    // 150-unit circle high above the floor.
                    float a = 2.3f + i * 2.6f;
                    AddChild(new OmniLight3D { LightColor = new Color(c), LightEnergy = s, OmniRange = 400.0f, OmniAttenuation = 0.6f, Position = new Vector3(150 * Mathf.Sin(a), Floor + 140.0f, 150 * Mathf.Cos(a)), ShadowEnabled = false });
                }
            }
            // Walled rooms count as halls, so they get mist here but never plumes or rays.
            if (walls) BuildMist(room, col);
            if (!HasHall) { BuildMist(room, col); BuildPlumes(room, col); if (room.Rays) BuildRays(room, col); }
            // When a room has no fire, fire_n is set to 0, which leaves the dome shader with no
            // fire directions to use.
            BuildParticles(room, col); if (room.Fire is FireDef fire) BuildFire(room, fire); else _dome.SetShaderParameter("fire_n", 0.0f);
        }
        private void BuildSky(RoomDef room, float columnTop, float exposure)
        {
            // Sky rooms always count as halls, which gives the 1200 far plane in _Ready.
            HasHall = true; R = 440.0f;
            _floor = BoardBuilder.FloorY;
            // The two-digit index picks the matching dome and floor shader pair, e.g. SkyRoom 3
            // loads room_sky_03 and room_sky_floor_03.
            string n = room.SkyRoom.ToString("00");
            float bVal = 1.0f / Math.Max(0.5f, exposure);
            Color keyCol = new(room.Key);
            _dome = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/Rooms/Sky/room_sky_" + n + ".gdshader") };
            _dome.SetShaderParameter("fade", 0.0f); _dome.SetShaderParameter("brightness", bVal);
            _dome.SetShaderParameter("tilt", room.SkyTilt); _dome.SetShaderParameter("sky_time", 0.0f);
            // A plain sphere slightly smaller than R stands in for the dome; it is not flattened
            // at the floor the way DomeMesh is.
            var domeMi = new MeshInstance3D { Mesh = new SphereMesh { Radius = 430.0f, Height = 860.0f, RadialSegments = 48, Rings = 24 }, MaterialOverride = _dome, Name = "Sky", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 400.0f };
            AddChild(domeMi);
            var mirror = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/Rooms/Sky/room_sky_floor_" + n + ".gdshader") };
            // Kept in a field so SetExposure and the fade in _Process reach the floor as well as
            // the sky.
            _skyFloor = mirror;
            mirror.SetShaderParameter("fade", 0.0f); mirror.SetShaderParameter("brightness", bVal);
            mirror.SetShaderParameter("tilt", room.SkyTilt); mirror.SetShaderParameter("sky_time", 0.0f);
            // The floor shader receives SkyPlatform (90) as its radius.
            mirror.SetShaderParameter("radius", SkyPlatform); mirror.SetShaderParameter("key_col", keyCol);
            AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(184.0f + 0.000f, 184.0f + 0.000f) }, MaterialOverride = mirror, Position = new Vector3(0, _floor + 0.020f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "SkyFloor" });
            var column = new StandardMaterial3D { AlbedoColor = new Color("#0b0a0a"), Metallic = 0.5f, Roughness = 0.5f };
            _column = new MeshInstance3D { MaterialOverride = column, Name = "Column" };
            _columnBase = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 3.6f, BottomRadius = 3.9f, Height = 0.5f, RadialSegments = 48 }, MaterialOverride = column, Position = new Vector3(0, _floor + 0.25f, 0), Name = "ColumnBase" };
            AddChild(_column); AddChild(_columnBase);
            SetColumnTop(columnTop);
            // These two lights are placed relative to the Floor constant, not the board floor that
            // the column and sky floor use.
            AddChild(new OmniLight3D { LightColor = keyCol, LightEnergy = 1.2f, OmniRange = 400.0f, OmniAttenuation = 0.6f, Position = new Vector3(0, Floor + 150.0f, -70.0f), ShadowEnabled = false });
            AddChild(new OmniLight3D { LightColor = keyCol.Lerp(new Color(room.Color), 0.7f), LightEnergy = 0.6f, OmniRange = 400.0f, OmniAttenuation = 0.6f, Position = new Vector3(120.0f, Floor + 90.0f, SkyPlatform), ShadowEnabled = false });
            var sky = _dome;
            // A single closure advances sky_time on both the sky and its floor, so their animation
            // stays in step.
            _updates.Add(t => { sky.SetShaderParameter("sky_time", t); mirror.SetShaderParameter("sky_time", t); });
        }
        private void BuildWalls(RoomDef room, float exposure, Color col)
        {
            // fog_amt ranges from 0.45 with no fog to 0.8 when room.Fog is 1.
            Color fogCol = col.Lerp(new Color("#c8ccd4"), 0.45f) * 0.3f;
            float fogAmt = 0.45f + 0.35f * room.Fog;
            float half = 64.0f;
            // Walls are 128 units square. WallSink lowers their bottom by that fraction of their
            // size: for example, WallSink 0.25 puts the bottom 32 below the floor and the ceiling
            // 96 above it.
            float size = half * 2.0f, bottom = Floor - size * room.WallSink;
            var quad = new QuadMesh { Size = new Vector2(size, size) };
            // Wall centres lie on the four sides of a 128-unit square, and the matching yaws turn
            // each quad to face the middle. The last yaw reuses SkyPlatform's value of 90 degrees.
            Vector3[] mid = { new(0, 0, -half), new(half, 0, 0), new(0, 0, half), new(-half, 0, 0) };
            float[] yaw = { 0, -90, 180, SkyPlatform };
            for (int i = 0; i < 4; i++)
            {
                // The first wall reuses _dome, so the parameters Build set on it (map, haze, fade)
                // also apply to this wall.
                var wm = i == 0 ? _dome : new ShaderMaterial { Shader = WallShader };
                if (i > 0) _wallMats.Add(wm);
                _wallTex[i] = ResourceLoader.Exists(room.WallPath(i + 1)) ? GD.Load<Texture2D>(room.WallPath(i + 1)) : null;
                wm.SetShaderParameter("tex", _wallTex[i]); wm.SetShaderParameter("fade", 0.0f);
                wm.SetShaderParameter("brightness", 1.0f / Math.Max(0.5f, exposure));
                wm.SetShaderParameter("fog_col", fogCol); wm.SetShaderParameter("fog_amt", fogAmt);
                // Each quad is lifted by half its size above bottom, so its lower edge lands
                // exactly on bottom.
                AddChild(new MeshInstance3D { Mesh = quad, MaterialOverride = wm, Name = "Wall" + (i + 1), Position = mid[i] + new Vector3(0, bottom + half, 0), RotationDegrees = new Vector3(0, yaw[i], 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            }
            // The ceiling is unshaded, culls neither face and ignores fog, so it shows as a flat
            // colour from below.
            var ceilMat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(room.Ceiling), CullMode = BaseMaterial3D.CullModeEnum.Disabled, DisableFog = true };
            AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(size, size) }, MaterialOverride = ceilMat, Name = "Ceiling", Position = new Vector3(0, bottom + size, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        }
        private void BuildWallFloor(RoomDef room, float exposure)
        {
            float half = 64.0f, size = half * 2.0f;
            _floorMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/Rooms/room_floor_walls.gdshader") };
            // Reads the textures BuildWalls loaded, which is why Build calls BuildWalls first.
            for (int i = 0; i < 4; i++) _floorMat.SetShaderParameter("wall" + (i + 1), _wallTex[i]);
            _floorMat.SetShaderParameter("half_size", half);
            // Same bottom formula as BuildWalls, so the floor shader knows where the wall quads
            // start.
            _floorMat.SetShaderParameter("wall_bottom", Floor - size * room.WallSink);
            _floorMat.SetShaderParameter("ceil_col", new Color(room.Ceiling));
            _floorMat.SetShaderParameter("floor_kind", room.FloorKind);
            _floorMat.SetShaderParameter("floor_a", new Color(room.FloorA));
            _floorMat.SetShaderParameter("floor_b", new Color(room.FloorB));
            _floorMat.SetShaderParameter("glow_col", new Color(room.FloorGlow));
            _floorMat.SetShaderParameter("refl_amt", room.FloorMirror * 0.3f);
            _floorMat.SetShaderParameter("brightness", 1.0f / Math.Max(0.5f, exposure));
            AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(size, size) }, MaterialOverride = _floorMat, Position = new Vector3(0f, Floor + 0.02f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "Floor3D" });
        }
        private void BuildFloor(string style, Texture2D picture)
        {
            var shader = GD.Load<Shader>("res://Shaders/Rooms/room_floor_" + style + ".gdshader");
            // If the style's shader cannot be loaded, no floor is built and _floorMat is left as
            // it was.
            if (shader == null) return;
            _floorMat = new ShaderMaterial { Shader = shader }; _floorMat.SetShaderParameter("room", picture);
            // Hall floors are a 700 plane whose shader fade runs between 310 and 340 units, just
            // inside the plane's 350 half-width.
            if (HasHall) { _floorMat.SetShaderParameter("fade_in", 310.0f); _floorMat.SetShaderParameter("fade_out", 340.0f); }
            AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = HasHall ? new Vector2(700, 700) : new Vector2(240, 240) }, MaterialOverride = _floorMat, Position = new Vector3(0, Floor + 0.02f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "Floor3D" });
        }
        /// <summary>
        /// Public so the caller can move the column when the board height changes. A new
        /// CylinderMesh is built on every call.
        /// </summary>
        public void SetColumnTop(float columnTop)
        {
            if (_column == null || _columnBase == null) return;
            float h = columnTop - _floor;
            // Heights of 0.4 or less hide both the shaft and its base. For example, columnTop -2
            // over the default floor -12.636 gives h = 10.636, and the shaft centre sits at
            // -7.318.
            bool show = h > 0.4f; _column.Visible = _columnBase.Visible = show;
            if (!show) return;
            _column.Mesh = new CylinderMesh { TopRadius = 3.4f, BottomRadius = 3.6f, Height = h, RadialSegments = 48 };
            _column.Position = new Vector3(0, _floor + h / 2.0f, 0);
        }
        /// <summary>
        /// Uses the same inverse-exposure formula as Build. The dais, mist, plumes and lights do
        /// not change.
        /// </summary>
        public void SetExposure(float exposure)
        {
            _dome?.SetShaderParameter("brightness", 1.0f / Math.Max(0.5f, exposure));
            foreach (var wm in _wallMats) wm.SetShaderParameter("brightness", 1.0f / Math.Max(0.5f, exposure));
            _floorMat?.SetShaderParameter("brightness", 1.0f / Math.Max(0.5f, exposure));
            if (_skyFloor != null) { _dome?.SetShaderParameter("brightness", 1.0f / Math.Max(0.5f, exposure)); _skyFloor.SetShaderParameter("brightness", 1.0f / Math.Max(0.5f, exposure)); }
        }
        private static Vector3 ToVec(Color c) => new(c.R, c.G, c.B);
        /// <summary>
        /// Only ever raises the far plane, to 1200 for halls and 400 otherwise, so that the
        /// 440-radius dome or the 140-radius dome is not clipped.
        /// </summary>
        public override void _Ready() { float far = HasHall ? 1200 : 400; var cam = GetViewport()?.GetCamera3D(); if (cam != null && cam.Far < far) cam.Far = far; }
        /// <summary>
        /// Assumes Build has run, because _dome is used without a null check during the fade.
        /// </summary>
        public override void _Process(double delta)
        {
            float d = (float)delta; _t += d;
            if (_fade < 1.0f)
            {
                // The fade reaches 1 after 1.2 seconds and then stops writing parameters.
                _fade = Math.Min(1.0f, _fade + d / 1.2f);
                // Smoothstep 3f^2 - 2f^3 eases the start and end: at 0.3 s the linear value 0.25
                // becomes 0.156, and at 0.6 s the value 0.5 stays 0.5.
                float f = _fade * _fade * (3 - 2 * _fade);
                _dome.SetShaderParameter("fade", f); foreach (var wm in _wallMats) wm.SetShaderParameter("fade", f);
                _skyFloor?.SetShaderParameter("fade", f);
            }
            // Runs every frame, after the fade is complete as well, with the accumulated time _t.
            foreach (var u in _updates) u(_t);
        }
        /// <summary>
        /// Three open cylinders of growing radius and height, plus a ground plane, all sharing one
        /// tint.
        /// </summary>
        private void BuildMist(RoomDef room, Color col)
        {
            Vector3 calm = ToVec(col.Lerp(new Color("#dfe2e8"), 0.6f) * 0.42f);
            float[][] layers = { new[] { 22.0f, 7.0f, 0.06f }, new[] { 42.0f, 11.0f, 0.04f }, new[] { 75.0f, 18.0f, 0.025f } };
            for (int i = 0; i < 3; i++)
            {
                float r = layers[i][0], h = layers[i][1], sp = layers[i][2];
                var mat = new ShaderMaterial { Shader = MistShader, RenderPriority = 2 };
                // Strength falls from 0.42 to 0.32 to 0.22 times room.Fog across the layers. The
                // middle layer turns the other way because its speed is negated.
                mat.SetShaderParameter("col", calm); mat.SetShaderParameter("amt", room.Fog * (0.42f - i * 0.1f)); mat.SetShaderParameter("sp", sp * (i % 2 == 1 ? -1 : 1)); mat.SetShaderParameter("height", h);
                // The caps are removed so each cylinder is only a ring of mist. Each is raised by
                // half its height so it stands on the floor.
                AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = r, BottomRadius = r, Height = h, RadialSegments = 96, CapTop = false, CapBottom = false }, MaterialOverride = mat, Position = new Vector3(0, Floor + h / 2.0f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "MistWall" + i });
            }
            var ground = new ShaderMaterial { Shader = GroundShader, RenderPriority = 2 };
            ground.SetShaderParameter("col", calm); ground.SetShaderParameter("amt", room.Fog);
            AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(240, 240), SubdivideWidth = 8, SubdivideDepth = 8 }, MaterialOverride = ground, Position = new Vector3(0, Floor + 0.35f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "GroundMist" });
        }
        /// <summary>
        /// Maps a point in the room image (u and v from 0 to 1) to a direction from the dome
        /// centre, with longitude spanning a full turn and latitude from straight down to straight
        /// up.
        /// </summary>
        private (Vector3 Dir, float Len, bool Ground) ToWorld(float u, float v)
        {
            float lon = (u - 0.5f) * Mathf.Tau, lat = (v - 0.5f) * Mathf.Pi;
            var dir = new Vector3(Mathf.Sin(lon) * Mathf.Cos(lat), Mathf.Sin(lat), -Mathf.Cos(lon) * Mathf.Cos(lat));
            // A direction is ground only if it points down and meets the floor plane 12 below the
            // centre inside R. For example, v = 0.25 gives dir.Y about -0.707 and a ground
            // distance of about 16.97.
            bool below = dir.Y < -0.03f && -12.0f / dir.Y < R;
            // Len is that ground distance clipped to R for downward directions, and R for the
            // rest, so it matches where DomeMesh puts its surface.
            return (dir, dir.Y < -0.03f ? Math.Min(R, -12.0f / dir.Y) : R, below);
        }
        private void BuildPlumes(RoomDef room, Color col)
        {
            // Warm and CoolSpots are flat weight, u, v triples.
            var warm = Triples(room.Warm); var cool = Triples(room.CoolSpots);
            // The maximum is floored at 0.01, so an empty list still gives a finite threshold.
            float maxW = Math.Max(0.01f, warm.Select(w => w.W).DefaultIfEmpty(0).Max());
            float maxC = Math.Max(0.01f, cool.Select(w => w.W).DefaultIfEmpty(0).Max());
            // Warm spots above 18% of the strongest warm weight are kept. Cool spots are used only
            // when room.Cool is set, must pass 20%, and are capped at four. For example, warm
            // weights 1.0 and 0.1 keep only the first spot.
            var spots = warm.Where(w => w.W > maxW * 0.18f).Select(w => (w, true))
                .Concat(room.Cool ? cool.Where(c => c.W > maxC * 0.2f).Take(4).Select(c => (c, false)) : Enumerable.Empty<((float W, float U, float V), bool)>()).ToList();
            var quad = new QuadMesh { Size = Vector2.One };
            var matWarm = PlumeMat(new Color("#8a6a58")); var matLit = PlumeMat(col.Lerp(new Color("#c8d0dc"), 0.5f) * 0.7f);
            int k = 0;
            foreach (var (s, hot) in spots)
            {
                var (dir, len, below) = ToWorld(s.U, s.V);
                // Ground spots sit almost at the surface, and sky spots come 60% of the way in.
                float d = len * (below ? 0.96f : 0.6f);
                // Plume width is clamped between 2.5 and 11 and its height is 3.2 times that. A
                // ground spot at 16.97 gives d = 16.3, which clamps to size 2.5 and height 8.
                float size = Math.Clamp(d * 0.085f, 2.5f, 11.0f), h = size * 3.2f;
                float sp = hot ? 0.09f : 0.05f;
                Vector3 basePos = new Vector3(0, Center, 0) + dir * d;
                var puffs = new List<MeshInstance3D>();
                for (int i = 0; i < 7; i++)
                {
                    var m = new MeshInstance3D { Mesh = quad, MaterialOverride = hot ? matWarm : matLit, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                    // Each puff gets its own shader seed, so the seven quads of one plume and
                    // quads of different plumes do not look the same.
                    m.SetInstanceShaderParameter("seed", k * 7.3f + i * 1.9f); AddChild(m); puffs.Add(m);
                }
                // kk copies k before k is incremented, so each closure keeps its own plume index.
                int kk = k++; float peak = hot ? 0.42f : 0.30f;
                _updates.Add(t =>
                {
                    for (int i = 0; i < puffs.Count; i++)
                    {
                        // Life is a phase from 0 to 1. The seven puffs are offset by sevenths and
                        // each plume adds 0.13. A cycle lasts 1/sp seconds, about 11 s for warm
                        // plumes and 20 s for cool ones.
                        float life = (t * sp + i / 7.0f + kk * 0.13f) % 1.0f;
                        var q = puffs[i];
                        q.Position = new Vector3(basePos.X + Mathf.Sin(t * 0.4f + i) * size * 0.25f * life, basePos.Y + life * h,
                            basePos.Z + Mathf.Cos(t * 0.33f + i * 2) * size * 0.25f * life);
                        // Puffs grow from half the plume size to 2.1 times it as they rise through
                        // the full height h.
                        q.Scale = Vector3.One * size * (0.5f + life * 1.6f);
                        // The sine envelope is zero at life 0 and 1, so a puff is invisible at the
                        // moment it wraps back to the bottom.
                        q.SetInstanceShaderParameter("alpha", Mathf.Sin(Mathf.Pi * life) * peak);
                    }
                });
            }
        }
        private static ShaderMaterial PlumeMat(Color c)
        {
            // Render priority 3 places plumes above mist (2) and below rays (4), halos (5) and
            // flames (6).
            var m = new ShaderMaterial { Shader = PlumeShader, RenderPriority = 3 }; m.SetShaderParameter("col", ToVec(c)); return m;
        }
        private static List<(float W, float U, float V)> Triples(float[] a)
        { var l = new List<(float, float, float)>(); for (int i = 0; i + 2 < a.Length; i += 3) l.Add((a[i], a[i + 1], a[i + 2])); return l; }
        private void BuildRays(RoomDef room, Color col)
        {
            // Only spots with v above 0.58 (upper sky) are used, and the two heaviest become rays.
            // Warm and cool spots compete for those two.
            var spots = Triples(room.CoolSpots).Concat(Triples(room.Warm)).Where(s => s.V > 0.58f).OrderByDescending(s => s.W).Take(2).ToList();
            for (int i = 0; i < spots.Count; i++)
            {
                var (_, u, v) = spots[i];
                var bottom = ToWorld(u, v);
                // The apex sits 55% of R out along the spot direction, and the foot lands on the
                // floor at 35% of the apex's horizontal offset, so the rays slope toward the
                // centre.
                var apex = new Vector3(0, Center, 0) + bottom.Dir * (R * 0.55f);
                var floor = new Vector3(apex.X * 0.35f, Floor, apex.Z * 0.35f);
                float len = apex.DistanceTo(floor);
                var mat = new ShaderMaterial { Shader = RayShader, RenderPriority = 4 };
                // The ray index is passed as k, so the two rays can be told apart in the shader.
                mat.SetShaderParameter("col", ToVec(col.Lerp(Colors.White, 0.4f))); mat.SetShaderParameter("k", (float)i); mat.SetShaderParameter("len", len);
                var mi = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 1.2f, BottomRadius = 7.0f, Height = len, RadialSegments = 32, CapTop = false, CapBottom = false }, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "Ray" + i };
                AddChild(mi);
                var seg = (floor - apex).Normalized();
                mi.Position = (apex + floor) / 2.0f; mi.Basis = BasisFromY(-seg);   // cone: base at 'floor'
            }
        }
        private static Basis BasisFromY(Vector3 y)
        {
            // When y is nearly vertical, Right is used as the helper axis, because a cross product
            // with Up would be close to zero.
            var up = Math.Abs(y.Dot(Vector3.Up)) > 0.95f ? Vector3.Right : Vector3.Up;
            // Builds an orthonormal frame around y. For y = Up this gives x = (0,0,1) and z =
            // (-1,0,0), a right-handed basis. The input is assumed to be unit length.
            var x = up.Cross(y).Normalized(); var z = x.Cross(y).Normalized();
            return new Basis(x, y, z);
        }
        private void BuildParticles(RoomDef room, Color col)
        {
            // Each particle type sets sprite size, vertical drift (negative falls) and turbulence
            // strength. Unlisted types use the last row.
            var (size, dir, turb) = room.Particles switch
            {
                RoomParticles.Dust => (0.11f, -0.05f, 0.4f), RoomParticles.Drift => (0.1f, 0.0f, 1.2f),
                RoomParticles.Motes => (0.12f, 0.12f, 0.3f), RoomParticles.Embers => (0.11f, 0.6f, 0.35f),
                RoomParticles.Bubbles => (0.14f, 0.5f, 0.15f), RoomParticles.Spores => (0.13f, 0.25f, 0.3f),
                RoomParticles.Wisps => (0.2f, 0.15f, 0.5f), RoomParticles.Snow => (0.11f, -0.7f, 0.4f),
                _ => (0.14f, -0.35f, 0.6f),
            };
            // Speed is twice the absolute drift, and Drift gets a fixed 1.5 because it moves
            // sideways.
            float speed = Math.Abs(dir) * 2 + (room.Particles == RoomParticles.Drift ? 1.5f : 0);
            // Lifetime is 24 divided by the speed (floored at 0.4) and clamped to 8 to 45 s. Dust
            // gives 24/0.4 = 60, clamped to 45; Snow gives 24/1.4 = 17.1.
            float lifetime = Math.Clamp(24.0f / Math.Max(0.4f, speed), 8.0f, 45.0f);
            // Preprocess equal to the lifetime fills the box before the first frame. The 70 by 24
            // by 70 emission box sits inside the 100 by 60 by 100 visibility box.
            GpuParticles3D p = new()
            {
                Amount = 1400, Lifetime = lifetime, Preprocess = lifetime, Name = "Drift",
                ProcessMaterial = new ParticleProcessMaterial
                {
                    EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box, EmissionBoxExtents = new Vector3(35, 12, 35),
                    Direction = room.Particles == RoomParticles.Drift ? new Vector3(1, 0, 0) : new Vector3(0, Math.Sign(dir == 0 ? 1 : dir), 0),
                    Spread = 25, InitialVelocityMin = speed * 0.6f, InitialVelocityMax = speed * 1.4f, Gravity = Vector3.Zero,
                    TurbulenceEnabled = true, TurbulenceNoiseStrength = turb * 2.5f, TurbulenceNoiseScale = 6, TurbulenceNoiseSpeed = new Vector3(0.1f, 0.1f, 0.1f),
                    TurbulenceInfluenceMin = 0.05f, TurbulenceInfluenceMax = 0.15f, ScaleMin = 0.6f, ScaleMax = 1.4f,
                },
                DrawPass1 = new QuadMesh
                {
                    Size = new Vector2(size, size) * 1.4f,
                    Material = new StandardMaterial3D
                    {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                        AlbedoTexture = new GradientTexture2D { Width = 64, Height = 64, Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1, 0.5f), Gradient = new Gradient { Offsets = new[] { 0.0f, 0.35f, 1.0f }, Colors = new[] { new Color(1, 1, 1, 1.0f), new Color(1, 1, 1, 0.55f), new Color(1, 1, 1, 0f) } } },
                        AlbedoColor = (col * 1.4f) with { A = 1 }, DisableFog = true, NoDepthTest = false, DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
                    },
                },
                VisibilityAabb = new Aabb(new Vector3(-50.0f, -30.0f, -50.0f) + new Vector3(0.000f, 0.000f, 0.000f), new Vector3(100.0f, 60.0f, 100.0f)),
                Position = new Vector3(0, Floor + 12.5f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(p);
        }
        /// <summary>
        /// All placement comes from a Random seeded by the id length, so rooms whose ids have the
        /// same length get the same layout. The number of NextF calls made before a placement also
        /// changes it, so moving a call shifts every later position.
        /// </summary>
        private void BuildFire(RoomDef room, FireDef fire)   // 火把 + 大火盆 + 远火
        {
            // Halo materials differ only in how strongly they scale the fire colour.
            ShaderMaterial Halo(float k) { var m = new ShaderMaterial { Shader = HaloShader, RenderPriority = 5 }; m.SetShaderParameter("col", ToVec(new Color("#ff4a14")) * k); return m; }
            var glow = Halo(0.28f); var farGlow = Halo(0.22f); var torchGlow = Halo(0.35f);
            var warm = new Color("#ff4a12");
            var pole = new StandardMaterial3D { AlbedoColor = new Color("#1a1714"), Metallic = 0.8f, Roughness = 0.6f };
            var ring = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color("#ff3a0a") * 0.7f };
            var floorMat = new StandardMaterial3D { AlbedoColor = new Color("#1a1816"), Roughness = 0.95f };
            var flame = new ShaderMaterial { Shader = FlameShader, RenderPriority = 6 }; flame.SetShaderParameter("col", ToVec(warm));
            var random = new Random(room.Id.Length * 7 + 3);
            float NextF() => (float)random.NextDouble();
            var quad = new QuadMesh { Size = Vector2.One };
            // Adds a camera-facing unit quad with a per-instance seed.
            MeshInstance3D Billboard(Material m, float seed)
            {
                var s = new MeshInstance3D { Mesh = quad, MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                s.SetInstanceShaderParameter("seed", seed); AddChild(s); return s;
            }
            // Each entry holds the flame quad, its glow quad, an optional light, a base position,
            // a flicker phase, a size scale and the light's base energy.
            var fires = new List<(MeshInstance3D Big, MeshInstance3D Glow, OmniLight3D Light, Vector3 Pos, float Seed, float H, float Base)>();
            // Braziers number one more than the torches, capped at 8 to match the fixed fire_dir
            // array, and are skipped in halls.
            int n = HasHall ? 0 : Math.Min(8, fire.Torches + 1);
            var sun = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                // Braziers are spaced evenly around a 32 to 48 ring, with an offset of 0.9 and up
                // to 0.4 radians of jitter.
                float a = i / (float)n * Mathf.Tau + 0.9f + NextF() * 0.4f;
                float r = 32.0f + NextF() * 16.0f;
                float x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
                float h = 2.6f + NextF() * 1.4f;
                // The rim torus and the glowing disc scale with h. For example, h = 3 gives a
                // torus from 1.75 to 3.05 around a disc of radius 2.
                AddChild(new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = 2.4f * h / 3 - 0.65f, OuterRadius = 2.4f * h / 3 + 0.65f, Rings = 14, RingSegments = 6 }, MaterialOverride = floorMat, Position = new Vector3(x, Floor + 0.3f, z) });
                AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 2.0f * h / 3, BottomRadius = 2.0f * h / 3, Height = 0.3f, RadialSegments = 14 }, MaterialOverride = ring, Position = new Vector3(x, Floor + 0.3f, z) });
                var lt = new OmniLight3D { LightColor = new Color("#ff6a2a"), LightEnergy = 0.5f, OmniRange = 60, OmniAttenuation = 1.5f, Position = new Vector3(x, Floor + 4.0f, z), ShadowEnabled = false };
                AddChild(lt);
                fires.Add((Billboard(flame, 40 + i * 1.9f), Billboard(glow, 0), lt, new Vector3(x, Floor + 0.4f, z), NextF() * 6.0f, h, 0.5f));
                // Each brazier adds a direction toward a point 9 below its position, turned a
                // quarter turn about Y, for the dome shader.
                sun.Add(new Vector3(x, -9, z).Normalized().Rotated(Vector3.Up, -Mathf.Pi / 2));
            }
            while (sun.Count < 8) sun.Add(Vector3.Down);             // 不点火的位
            _dome.SetShaderParameter("fire_n", (float)n);
            _dome.SetShaderParameter("fire_col", ToVec(new Color("#ff5a1e")) * 0.8f);
            _dome.SetShaderParameter("fire_dir", sun.ToArray());
            // The torch is turned from a profile of (height, radius) pairs that rises to 6.1 with
            // a cup near the top.
            var torch = Lathe(new (float, float)[] { (0.0f, 0.9f), (0.3f, 0.9f), (0.45f, 0.35f), (5.0f, 0.26f), (5.3f, 0.45f), (5.55f, 0.95f), (6.0f, 1.2f), (6.1f, 1.0f), (5.7f, 0.3f) }, 16);
            // Torches stand on a tighter 16 to 19 ring. Their flames sit at 5.9, just above the
            // ring cap at 5.95 minus its half height.
            for (int i = 0; i < fire.Torches; i++)
            {
                float a = i / (float)fire.Torches * Mathf.Tau + 0.35f + NextF() * 0.2f;
                float r = 16.0f + NextF() * 3.0f;
                float x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
                AddChild(new MeshInstance3D { Mesh = torch, MaterialOverride = pole, Position = new Vector3(x, Floor, z) });
                AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.95f, BottomRadius = 0.8f, Height = 0.25f, RadialSegments = 16 }, MaterialOverride = ring, Position = new Vector3(x, Floor + 5.95f, z) });
                var lt = new OmniLight3D { LightColor = new Color("#ff5a22"), LightEnergy = 1.0f, OmniRange = 30, OmniAttenuation = 1.4f, Position = new Vector3(x, Floor + 7.5f, z), ShadowEnabled = false };
                AddChild(lt);
                fires.Add((Billboard(flame, 70 + i * 3.7f), Billboard(torchGlow, 0), lt, new Vector3(x, Floor + 5.9f, z), NextF() * 6.0f, 0.55f, 1.0f));
            }
            // Distant fires are placed at random angles 55 to 85 out, have no light and are
            // skipped in halls.
            for (int i = 0; i < (HasHall ? 0 : fire.FarFires); i++)
            {
                float a = NextF() * Mathf.Tau;
                float r = 55.0f + NextF() * 30.0f;
                float x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
                float h = 1.0f + NextF() * 1.2f;
                fires.Add((Billboard(flame, 20 + i * 2.3f), Billboard(farGlow, 0), null, new Vector3(x, Floor + 0.1f, z), NextF() * 6.0f, h, 0.0f));
            }
            // Additive, billboarded sprite with a radial fade, shared by every brazier's sparks.
            var burner = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BlendMode = BaseMaterial3D.BlendModeEnum.Add, BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles, AlbedoColor = new Color("#ff5a1a") * 1.6f, DisableFog = true, DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled, AlbedoTexture = new GradientTexture2D { Width = 32, Height = 32, Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1, 0.5f), Gradient = new Gradient { Offsets = new[] { 0.0f, 1.0f }, Colors = new[] { Colors.White, new Color(1, 1, 1, 0) } } } };
            var smoke = PlumeMat(new Color("#4a4442"));
            // Only the first n entries get sparks and smoke, and those are the braziers because
            // they were added to fires first.
            for (int k = 0; k < n; k++)
            {
                var s = fires[k];
                var sp = new GpuParticles3D { Amount = 40, Lifetime = 4, Preprocess = 4, Position = s.Pos + new Vector3(0, 1.0f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };   // 火星用 GPU
                sp.ProcessMaterial = new ParticleProcessMaterial { EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere, EmissionSphereRadius = s.H * 0.6f, Direction = Vector3.Up, Spread = 15, InitialVelocityMin = 1.6f, InitialVelocityMax = 3.4f, Gravity = Vector3.Zero, TurbulenceEnabled = true, TurbulenceNoiseStrength = 1.5f, TurbulenceInfluenceMin = 0.05f, TurbulenceInfluenceMax = 0.12f };
                sp.DrawPass1 = new QuadMesh { Size = new Vector2(0.18f, 0.18f), Material = burner }; sp.VisibilityAabb = new Aabb(new Vector3(-6, -2, -6), new Vector3(12, 18, 12));
                AddChild(sp);
                var puffs = new List<MeshInstance3D>();                // 烟：给 CPU
                for (int i = 0; i < 6; i++) { var m = Billboard(smoke, k * 5.1f + i * 1.3f); puffs.Add(m); }
                // Values are copied into locals so each closure keeps its own brazier's position,
                // size and phase.
                var p = s.Pos; float h0 = s.H, ph0 = s.Seed;
                _updates.Add(t =>
                {
                    for (int i = 0; i < puffs.Count; i++)
                    {
                        // The smoke cycle lasts about 16.7 s. The six puffs are offset by sixths,
                        // and the seed (0 to 6) adds a different phase to each brazier.
                        float life = (t * 0.06f + i / 6.0f + ph0) % 1.0f;
                        // Smoke starts 2H above the fire base and rises 14 units over one cycle.
                        puffs[i].Position = new Vector3(p.X + Mathf.Sin(t * 0.3f + i) * life * 2.0f, p.Y + h0 * 2.0f + life * 14.0f, p.Z + Mathf.Cos(t * 0.25f + i) * life * 2.0f);
                        puffs[i].Scale = Vector3.One * h0 * (1.5f + life * 4.0f);
                        puffs[i].SetInstanceShaderParameter("alpha", Mathf.Sin(Mathf.Pi * life) * 0.25f);
                    }
                });
            }
            _updates.Add(t =>                                                            // 火焰几何 + 闪烁
            {
                foreach (var s in fires)
                {
                    // Three sines of different rates with amplitudes summing to 0.14 keep the
                    // flicker between 0.86 and 1.14.
                    float flick = 1.0f + 0.06f * Mathf.Sin(t * 7.3f + s.Seed) + 0.04f * Mathf.Sin(t * 12.7f + s.Seed * 2) + 0.04f * Mathf.Sin(t * 3.1f + s.Seed);
                    s.Big.Position = s.Pos + new Vector3(0, 1.0f * s.H, 0);
                    // Only the flame's height flickers. Its width is 2.4 times H and its depth
                    // stays 1.
                    s.Big.Scale = new Vector3(2.4f * s.H, 2.6f * s.H * flick, 1.0f);
                    s.Glow.Position = s.Pos + new Vector3(0, 1.2f * s.H, 0);             // 漫溢电晕（球核×7）
                    s.Glow.Scale = Vector3.One * 7.0f * s.H;
                    // Light energy is the stored base times the flicker, so braziers vary around
                    // 0.5 and torches around 1.0. Distant fires have no light.
                    if (s.Light != null) s.Light.LightEnergy = s.Base * flick;
                }
            });
        }
        /// <summary>
        /// Builds a 97 by 193 vertex grid (18,721 vertices, 36,864 triangles) from the top pole
        /// down and caches it by radius.
        /// </summary>
        private static ArrayMesh DomeMesh(float R)
        {
            if (_domeMeshes.TryGetValue(R, out var cached)) return cached;
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var indices = new List<int>();
            for (int row = 0; row <= 96; row++)
            {
                float theta = Mathf.Pi * row / 96.0f;
                for (int colIdx = 0; colIdx <= 192; colIdx++)
                {
                    float phi = Mathf.Tau * colIdx / 192.0f;
                    // Theta runs from 0 at the top to pi at the bottom, so Y is cos(theta). The
                    // last column repeats the first to close the seam.
                    var normal = new Vector3(-Mathf.Cos(phi) * Mathf.Sin(theta), Mathf.Cos(theta), Mathf.Sin(phi) * Mathf.Sin(theta));
                    Vector3 pos = normal * R;
                    if (normal.Y < 0)
                    {
                        float groundDist = -12.0f / normal.Y;
                        // Lower vertices whose ray meets the ground plane 12 below the centre
                        // inside R are pulled onto that plane. The normal stays the sphere
                        // direction, so the shader still sees the unflattened direction.
                        if (groundDist < R) pos = normal * groundDist;
                    }
                    verts.Add(pos); normals.Add(normal);
                }
            }
            for (int row = 0; row < 96; row++)
                for (int colIdx = 0; colIdx < 192; colIdx++)
                {
                    // Each row has 193 vertices, so next is the vertex directly below top.
                    int top = row * 193 + colIdx, next = top + 193;
                    indices.AddRange(new[] { top, top + 1, next, next, top + 1, next + 1 });
                }
            var arrays = new Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return _domeMeshes[R] = mesh;
        }
        /// <summary>
        /// Revolves a profile of (height, radius) points around Y in seg slices. Fewer than two
        /// points produce no triangles.
        /// </summary>
        public static ArrayMesh Lathe((float Y, float R)[] pts, int seg)
        {
            static Vector3 Ring(float a, (float Y, float R) q) => new Vector3(Mathf.Cos(a) * q.R, q.Y, Mathf.Sin(a) * q.R);
            var st = new SurfaceTool(); st.Begin(Mesh.PrimitiveType.Triangles);
            for (int i = 0; i < seg; i++)
            {
                float a0 = Mathf.Tau * i / seg, a1 = Mathf.Tau * (i + 1) / seg;
                for (int k = 0; k + 1 < pts.Length; k++)
                {
                    var p00 = Ring(a0, pts[k]); var p10 = Ring(a1, pts[k]); var p01 = Ring(a0, pts[k + 1]); var p11 = Ring(a1, pts[k + 1]);
                    // Two triangles per slice and profile step, with unshared vertices.
                    // GenerateNormals then computes the normals from these triangles.
                    st.AddVertex(p00); st.AddVertex(p01); st.AddVertex(p10); st.AddVertex(p10); st.AddVertex(p01); st.AddVertex(p11);
                }
            }
            st.GenerateNormals(); return st.Commit();
        }
    }
}
