/*
 * Creates one node tree under Root for a theme, then later moves or replaces marker meshes on it.
 * Build picks one of three boards: a shader-driven sky board when a room lists the theme with a
 * sky number, a loaded living board model when the theme asks for one, or 64 tiles with a frame
 * and style trim. Each path returns a frame material that BuildRest reuses for the capture trays
 * before it adds the table, pedestal and markers. Build must run before any Show method, since it
 * creates Selection, CheckGlow, the last-move planes and the legal-move materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BriviNo.Core.Rules;
using BriviNo.Game.World.Living;

namespace BriviNo.Game.World;

/// <summary>
/// Builds the 3D board for a theme: squares (or a living board model), frame,
/// capture trays, the table under it and the highlight markers.
/// </summary>
public sealed class BoardBuilder
{
    /// <summary>
    /// Every mesh built here is added under this node; the caller places it in the scene.
    /// </summary>
    public Node3D Root { get; } = new() { Name = "Board" };

    /// <summary>Height offset of the square plate under a point, for a living board
    /// whose plates move. Null when the squares don't move.</summary>
    public System.Func<Vector3, float>? Ride { get; private set; }
    /// <summary>
    /// Assigned in BuildRest, so these are null until Build has run.
    /// </summary>
    public MeshInstance3D Selection { get; private set; } = null!;
    public MeshInstance3D CheckGlow { get; private set; } = null!;
    /// <summary>
    /// Two reused planes: index 0 marks the from square and index 1 the to square.
    /// </summary>
    readonly System.Collections.Generic.List<MeshInstance3D> _lastMove = [];
    /// <summary>
    /// Markers from the last ShowLegal call, kept so the next call can free them.
    /// </summary>
    readonly System.Collections.Generic.List<MeshInstance3D> _dots = [];
    StandardMaterial3D _dotMat = null!;
    StandardMaterial3D _capMat = null!;

    /// <summary>Top of the board slab (world Y).</summary>
    public const float Top = 0.36f;
    /// <summary>
    /// X distance from the board centre to each capture tray's middle; TraySlot and BuildRest both
    /// use it, so slots line up with the tray boxes.
    /// </summary>
    public const float TrayX = 5.95f;

    /// <summary>Scale passed to the sky board and sky table shaders.</summary>
    public const float TableScale = 2.5f;

    /// <returns>The sky board number of a theme's room, or 0.</returns>
    public static int SkyBoard(string id) => id switch
    {
        "chronograph" => 0,
        _ => BriviNo.Game.World.Rooms.RoomLibrary.All
            .FirstOrDefault(r => r.Board == id)?.SkyRoom ?? 0,
    };

    /// <summary>Whether the board is built inside a room, and the floor's world Y.</summary>
    public static bool InRoom { get; set; }
    /// <summary>
    /// BuildSkyTable sizes its column from this height up to y = 0.
    /// </summary>
    public static float FloorY => -3.39f;

    /// <summary>The top of the board's column, in world Y.</summary>
    public float ColumnTop { get; private set; } = PedestalBottom;

    /// <summary>
    /// Default ColumnTop, and equal to the bottom of the pedestal BuildRest makes: 9 tall centred
    /// at -4.92 spans -9.42 to -0.42.
    /// </summary>
    public const float PedestalBottom = -9.42f;

    /// <summary>
    /// Y offset given to loaded living board and table models; it is also added to their "bottom"
    /// meta value to get ColumnTop.
    /// </summary>
    public const float Lift = 0.364f;

    /// <summary>
    /// Centres the grid on the origin, 0.005 above the slab top: if Square.File and Square.Rank both give
    /// 0, the point is (-3.5, 0.365, 3.5); both giving 7 yields (3.5, 0.365, -3.5).
    /// </summary>
    public static Vector3 SquarePos(int sq) =>
        new(Square.File(sq) - 3.5f, Top + 0.005f, 3.5f - Square.Rank(sq));

    /// <summary>Slot k in the tray of the side <paramref name="capturer"/>.</summary>
    public static Vector3 TraySlot(PieceColor capturer, int k)
    {
        // White's tray is on +X and Black's on -X, and the z order flips with it.
        float dir = capturer == PieceColor.White ? 1 : -1;
        // Slots fill eight rows before moving to the next column: k = 9 gives col 1, row 1.
        int col = k / 8, row = k % 8;
        // Column 0 sits 0.27 toward -X of the tray centre, later columns 0.27 toward +X; for White
        // with k = 9, x = 5.95 + 0.27 = 6.22.
        float x = dir * TrayX + (col == 0 ? -0.27f : 0.27f);
        // Rows step 0.86 from z = 3.2, so White k = 9 gives z = 2.34, and Black k = 0 gives z =
        // -3.2.
        float z = dir * (3.2f - row * 0.86f);
        // 0.272 is the top face of the tray liner BuildRest places at 0.262 with 0.02 thickness.
        return new Vector3(x, 0.272f, z);
    }

    /// <summary>
    /// Whatever board path runs, BuildRest is always called, so trays and markers exist on every
    /// path.
    /// </summary>
    public void Build(ThemeDef th)
    {
        // 0 means no sky board, both for "chronograph" and for a theme no room lists.
        int sky = SkyBoard(th.Id);

        if (sky > 0)
        {
            Material skyFrame = BuildSkyBoard(sky);
            // Passing true makes BuildRest skip its own table, pedestal or floor plane, since this
            // branch supplies its own.
            BuildRest(th, skyFrame, true);
            // In a room the shader column takes the dark plane's place, so the method returns
            // before adding it.
            if (InRoom)
            {
                BuildSkyTable(sky);
                return;
            }
            // Outside a room an 80 by 80 dark plane just below y = 0 serves as the table.
            Root.AddChild(new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(80, 80) },
                MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = new Color("#060608"),
                    Roughness = 0.4f,
                },
                Position = new Vector3(0, -0.001f, 0),
                Name = "Table",
            });
            return;
        }

        // When LivingData.Load returns null the squares are built, even for a living-board theme.
        var living = th.LivingBoard ? LivingData.Load("board", th.Id) : null;
        Material frameMat = living is not null ? BuildLivingBoard(living, th) : BuildSquares(th);
        // The flag is true only when the living model was loaded, and then BuildRest adds no
        // table.
        BuildRest(th, frameMat, living is not null);
    }

    /// <summary>A sky board: one slab wearing the board shader; returns the frame material.</summary>
    Material BuildSkyBoard(int sky)
    {
        // The shader file is chosen by the two-digit sky number, so sky 3 loads board_03.gdshader.
        var sm = new ShaderMaterial { Shader = GD.Load<Shader>(
            $"res://Shaders/Boards/board_{sky:00}.gdshader") };
        sm.SetShaderParameter("board_scale", TableScale);
        // 0.18 is the slab's centre height and 4.9 its half-width, matching the 9.8 by 0.36 box
        // below.
        sm.SetShaderParameter("board_top", Top / 2);
        sm.SetShaderParameter("board_half", 4.9f);
        var skySlab = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(9.8f, Top, 9.8f) },
            MaterialOverride = sm,
            Position = new Vector3(0, Top / 2, 0),
            Name = "SkyBoard",
        }; Root.AddChild(skySlab);
        // This material is not put on the slab; it is returned for BuildRest to use on the capture
        // trays.
        var metal = new StandardMaterial3D
        {
            AlbedoColor = new Color("#0b0a0d"),
            Metallic = 0.6f,
            Roughness = 0.32f,
        };
        return metal;
    }

    /// <summary>The shader column under a sky board, from the floor up to the board.</summary>
    void BuildSkyTable(int sky)
    {
        // FloorY is negative, so the height is 3.39; centred at -1.695 the cylinder spans from the
        // floor up to y = 0.
        float height = -FloorY;
        var sm = new ShaderMaterial { Shader = GD.Load<Shader>(
            $"res://Shaders/Boards/table_{sky:00}.gdshader") };
        sm.SetShaderParameter("table_scale", TableScale);
        // 0.36 - (-1.695) = 2.055, the distance from the column's centre up to the board top.
        sm.SetShaderParameter("board_top", Top - FloorY / 2f);
        Root.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 2.3f, BottomRadius = 2.3f, Height = height, RadialSegments = 48 },
            MaterialOverride = sm,
            Position = new Vector3(0, FloorY / 2f, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Name = "SkyTable",
        });
        ColumnTop = FloorY;
    }

    /// <summary>
    /// A living board: the theme's board model sits under the pieces. For the
    /// zero-point theme the square plates move, and <see cref="Ride"/> reports
    /// their height.
    /// </summary>
    Material BuildLivingBoard(LivingData d, ThemeDef th)
    {
        var board = d.Instantiate(null, 0);
        board.Position = new Vector3(0, Lift, 0);
        board.Name = "LivingBoard";
        Root.AddChild(board);
        // Without a "bottom" entry in the model's meta, -3.8 is used, giving ColumnTop = -3.8 +
        // 0.364 = -3.436.
        ColumnTop = (d.Meta.TryGetProperty("bottom", out var bot) ? bot.GetSingle() : -3.8f) + Lift;

        if (th.Id == "zero-point")
        {
            // Only this theme's plates are tracked, and it expects a LivingPlayer child named
            // "Living".
            var player = board.GetNode<LivingPlayer>("Living");
            // One slot per square, holding the multimesh, instance index and resting Y from
            // MeanInstanceY; squares with no matching instance stay null.
            var plates = new (MultiMeshInstance3D node, int idx, float mean)?[64];
            foreach (var m in board.FindChildren("*", nameof(MultiMeshInstance3D), true, false).OfType<MultiMeshInstance3D>())
                for (int i = 0; i < m.Multimesh.InstanceCount; i++)
                {
                    var o = m.Multimesh.GetInstanceTransform(i).Origin;
                    // An instance counts only when its origin lies within 0.2 of a square centre
                    // on both axes: x = 0.45 gives 3.95, file 4, off by 0.05, kept; z = -0.1 gives
                    // 3.6, rank 4, off by 0.4, rejected. A later match for the same square
                    // overwrites an earlier one.
                    int f = Mathf.RoundToInt(o.X + 3.5f), r = Mathf.RoundToInt(3.5f - o.Z);
                    if (f is >= 0 and <= 7 && r is >= 0 and <= 7
                        && Mathf.Abs(o.X + 3.5f - f) <= 0.2f && Mathf.Abs(3.5f - o.Z - r) <= 0.2f)
                        plates[Square.Make(f, r)] = (m, i, player.MeanInstanceY(m, i));
                }
            // Returns how far the plate under p has moved from its mean Y, only for points within
            // 4 of the centre on X and Z and within 0.12 of the board top; other points, empty
            // squares and freed multimesh nodes give 0. Clamping keeps points on the ±4 edge
            // within files and ranks 0 to 7.
            Ride = (Vector3 p) =>
                Mathf.Abs(p.X) <= 4f && Mathf.Abs(p.Z) <= 4f && Mathf.Abs(p.Y - BoardBuilder.Top) <= 0.12f
                    ? (plates[Square.Make(Mathf.Clamp(Mathf.RoundToInt(p.X + 3.5f), 0, 7),
                                      Mathf.Clamp(Mathf.RoundToInt(3.5f - p.Z), 0, 7))] is var pl
                       && pl != null && GodotObject.IsInstanceValid(pl.Value.node)
                           ? pl.Value.node.Multimesh.GetInstanceTransform(pl.Value.idx).Origin.Y - pl.Value.mean
                           : 0f)
                    : 0f;
        }

        // The returned material, used for the trays, is the background nudged 12% toward the UI
        // colour and darkened.
        var n = new Color(th.Ui);
        return new StandardMaterial3D
        {
            AlbedoColor = new Color(th.Bg).Lerp(n, 0.12f).Darkened(0.2f),
            Metallic = 0.85f, Roughness = 0.5f,
        };
    }

    /// <summary>
    /// The squares: 64 tiles, the frame slab and its bars, the optional inlay,
    /// and the style-specific trim (enamel accents, soldier battlements).
    /// </summary>
    Material BuildSquares(ThemeDef th)
    {
        var sqL = Materials.Square(th.Light, th, new Vector2(0f, 0f), 1.6f);
        var sqD = Materials.Square(th.Dark, th, new Vector2(0.37f, 0.21f), 1.6f);
        // All 64 tiles share this one 1 by 1 plane and one of two materials.
        var plane = new PlaneMesh { Size = Vector2.One };
        for (int i = 0; i < 64; i++)
        {
            // Each tile sits 0.001 below SquarePos, at Top + 0.004, so markers placed from
            // SquarePos stay above it.
            var tile = new MeshInstance3D
            {
                Mesh = plane,
                MaterialOverride = Square.IsLight(i) ? sqL : sqD,
                Position = SquarePos(i) - new Vector3(0, 0.001f, 0),
                Name = Square.Name(i),
            };
            Root.AddChild(tile);
        }

        var frameColor = th.Frame ?? MatDef.Of("#111111", 0.5f, 0.35f, 0f);
        Material frameMat = th.Shimmer
            ? Materials.Square(frameColor, th, new Vector2(0.5f, 0.5f), 2.4f)
            : Materials.Standard(frameColor, 3f);
        // The slab spans y = 0 to Top and is 9.8 wide, leaving a 0.9 rim around the 8 by 8 grid.
        var plate = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(9.8f, Top, 9.8f) },
            MaterialOverride = frameMat,
            Position = new Vector3(0, Top / 2, 0),
        };
        Root.AddChild(plate);

        // Bars over the rim lie at ±4.45, covering 4.0 to 4.9; the Z bars run the full 9.8 and the
        // X bars only 8, so the corners are not covered twice.
        foreach (var (bx, bz, sx, sz) in new[]
        {
            (0f, 4.45f, 9.8f, 0.9f),   // +Z
            (0f, -4.45f, 9.8f, 0.9f),  // -Z
            (4.45f, 0f, 0.9f, 8f),     // +X
            (-4.45f, 0f, 0.9f, 8f),    // -X
        })
            Root.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(sx, 0.012f, sz) },
                MaterialOverride = frameMat,
                Position = new Vector3(bx, Top + 0.002f, bz),
            });

        var inlayHex = th.Inlay;
        if (inlayHex is not null)
        {
            // Inlay lines run at ±4.08, just outside the grid edge at 4.0, glowing at 1.4 times
            // the theme's inlay strength.
            var inlay = Materials.Emissive(new Color(inlayHex), th.InlayGlow * 1.4f, 1f);
            foreach (var (bx, bz, sx, sz) in new[]
            {
                (0f, 4.08f, 8.2f, 0.035f), (0f, -4.08f, 8.2f, 0.035f),
                (4.08f, 0f, 0.035f, 8.2f), (-4.08f, 0f, 0.035f, 8.2f),
            })
                Root.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(sx, 0.01f, sz) },
                    MaterialOverride = inlay,
                    Position = new Vector3(bx, Top + 0.009f, bz),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
        }

        if (th.Style == PieceStyle.Enamel)
        {
            var accent = th.Accent;
            if (accent is not null)
            {
                // The accent band lies at ±4.3, between the inlay and the slab edge, with a stud
                // at each corner at ±4.72; with no accent colour nothing is added.
                var frame = Materials.Standard(accent, 1f);
                foreach (var (bx, bz, sx, sz) in new[]
                {
                    (0f, 4.3f, 8.82f, 0.22f), (0f, -4.3f, 8.82f, 0.22f),
                    (4.3f, 0f, 0.22f, 8.38f), (-4.3f, 0f, 0.22f, 8.38f),
                })
                    Root.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(sx, 0.014f, sz) },
                        MaterialOverride = frame,
                        Position = new Vector3(bx, Top + 0.009f, bz),
                    });
                // corner studs
                foreach (var (cx, cz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                    Root.AddChild(new MeshInstance3D
                    {
                        Mesh = new SphereMesh { Radius = 0.16f, Height = 0.32f },
                        MaterialOverride = frame,
                        Position = new Vector3(cx * 4.72f, Top, cz * 4.72f),
                    });
            }
        }

        // Walls stand outside the slab at ±5.2, reaching from y = 0 to 0.5, with towers at the
        // corners.
        if (th.Style == PieceStyle.Soldier)
        {
            // walls around the board with battlements on top
            foreach (var (bx, bz, sx, sz) in new[]
            {
                (0f, 5.2f, 9.6f, 0.35f), (0f, -5.2f, 9.6f, 0.35f),
                (5.2f, 0f, 0.35f, 9.6f), (-5.2f, 0f, 0.35f, 9.6f),
            })
            {
                Root.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(sx, 0.5f, sz) },
                    MaterialOverride = frameMat,
                    Position = new Vector3(bx, 0.25f, bz),
                });
                // spine is true for walls running along X, so merlon size and stepping axis swap
                // for the X-side walls.
                bool spine = sx > sz;
                // Merlons step 0.6 apart from -4.5 toward 4.5, centred at Top + 0.22 = 0.58 so
                // their 0.16 height rests on the wall top at 0.5.
                for (float d = -4.5f; d <= 4.5f; d += 0.6f)
                    Root.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh
                        {
                            Size = new Vector3(spine ? 0.28f : 0.38f, 0.16f, spine ? 0.38f : 0.28f),
                        },
                        MaterialOverride = frameMat,
                        Position = new Vector3(spine ? d : bx, Top + 0.22f, spine ? bz : d),
                    });
            }
            // corner towers
            foreach (var (cx, cz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
            {
                Root.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh
                    {
                        TopRadius = 0.42f, BottomRadius = 0.48f, Height = 1.1f,
                    },
                    MaterialOverride = frameMat,
                    Position = new Vector3(cx * 5.2f, 0.55f, cz * 5.2f),
                });
            }
        }
        return frameMat;
    }

    /// <summary>
    /// The table or pedestal under the board, the two capture trays, and the
    /// selection, check and last-move markers.
    /// </summary>
    void BuildRest(ThemeDef th, Material frameMat, bool livingBoard)
    {
        // The marble map string joins three colours in hex without alpha: the table colour pulled
        // 30% toward the background, a lightened vein colour, and a flake colour halfway from the
        // second swatch to the UI colour, so Swatch needs at least two entries.
        var tableColor = new Color(th.Table).Lerp(new Color(th.Bg), 0.3f);
        var veinColor = new Color(th.Ui).Lerp(Colors.White, 0.25f);
        var flakeColor = new Color(th.Swatch[1]).Lerp(new Color(th.Ui), 0.5f);
        var mm = Materials.Standard(new MatDef
        {
            Color = "#ffffff", Rough = 0.1f, Metal = 0.05f,
            Map = $"marble:#{tableColor.ToHtml(false)}:#{veinColor.ToHtml(false)}:#{flakeColor.ToHtml(false)}",
            Clearcoat = 1f, ClearcoatRough = 0.5f,
        }, 7f);
        // A living table is looked up only in a room and only without a living board; with a
        // living board nothing is built under it.
        var lvTable = livingBoard || !InRoom ? null : LivingData.Load("table", th.Id);
        if (!livingBoard)
        {
            if (lvTable is not null)
            {
                var lv = lvTable.Instantiate(null, 0);
                lv.Position = new Vector3(0, Lift, 0);
                lv.Name = "LivingTable";
                Root.AddChild(lv);
                // Same rule as the living board: the model's "bottom" meta or -3.8, plus Lift.
                ColumnTop = (lvTable.Meta.TryGetProperty("bottom", out var lb) ? lb.GetSingle() : -3.8f) + Lift;
            }
            else if (InRoom || Backdrop.FindWallImage(th.Id) != null)
            {
                // A radius-1 disc scaled to 19.2 by 15.2 and 0.42 tall; centred at -0.211, its top
                // sits at -0.001, just under the slab.
                Root.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 1f, BottomRadius = 1f, Height = 0.42f, RadialSegments = 128 },
                    MaterialOverride = mm,
                    Position = new Vector3(0, -0.211f, 0),
                    Scale = new Vector3(9.6f, 1f, 7.6f),
                    Name = "Table",
                });
                var pedestalMat = new StandardMaterial3D
                {
                    AlbedoColor = new Color(th.Bg).Darkened(0.4f),
                    Metallic = 0.6f, Roughness = 0.35f,
                };
                // Centred at -4.92, the pedestal runs from -9.42 up to -0.42, meeting the table
                // disc's underside.
                Root.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 2.2f, BottomRadius = 3.4f, Height = 9f, RadialSegments = 64 },
                    MaterialOverride = pedestalMat,
                    Position = new Vector3(0, -4.92f, 0),
                    Name = "Pedestal",
                });
            }
            else
            {
                Root.AddChild(new MeshInstance3D
                {
                    Mesh = new PlaneMesh { Size = new Vector2(80, 80) },
                    MaterialOverride = mm,
                    Position = new Vector3(0, -0.001f, 0),
                    Name = "Table",
                });
            }
        }

        // side -1 builds Black's tray and +1 White's, matching the sign TraySlot uses.
        foreach (var side in new float[] { -1f, 1f })
        {
            // The tray box spans y = 0 to 0.26 and is 1.3 wide, so TraySlot's ±0.27 columns fit
            // inside.
            Root.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(1.3f, 0.26f, 7.6f) },
                MaterialOverride = frameMat,
                Position = new Vector3(side * TrayX, 0.13f, 0),
                Name = side > 0 ? "TrayWhite" : "TrayBlack",
            });
            Root.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(1.1f, 0.02f, 7.4f) },
                MaterialOverride = Materials.Standard(MatDef.Of(th.Bg, 0f, 0.9f, 0f), 1f),
                Position = new Vector3(side * TrayX, 0.262f, 0),
            });
            // Because side times side is 1, x works out to side * TrayX - 0.6: 5.35 for White and
            // -6.55 for Black.
            if (th.Inlay is string tray_hex)
                Root.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.02f, 0.01f, 7.4f) },
                    MaterialOverride = Materials.Emissive(new Color(tray_hex), th.InlayGlow, 1f),
                    Position = new Vector3(side * (TrayX - side * 0.6f), 0.27f, 0),
                });
        }

        var glow = new Color(th.Ui);
        var feather = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = Top, OuterRadius = 0.42f, Rings = 64 },
            MaterialOverride = Materials.Emissive(glow, 2.2f, 0.85f),
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // Selection, CheckGlow and the last-move planes start hidden; only the Show methods move
        // and reveal them.
        Selection = feather;
        Root.AddChild(Selection);
        CheckGlow = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = Vector2.One * 0.96f },
            MaterialOverride = Materials.Emissive(new Color("#ff2a3a"), 1.6f, 0.55f),
            Visible = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        Root.AddChild(CheckGlow);

        // Markers stack by height over a square: last move at +0.002, check at +0.003, selection
        // and legal markers at +0.01.
        var mark = Materials.Emissive(glow, 0.35f, 0.12f);   // last-move squares
        for (int i = 0; i < 2; i++)
        {
            var m = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = Vector2.One * 0.98f },
                MaterialOverride = mark, Visible = false,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            Root.AddChild(m);
            _lastMove.Add(m);
        }

        // Every marker ShowLegal creates reuses one of these two materials.
        _dotMat = Materials.Emissive(glow, 1.8f, 0.7f);
        _capMat = Materials.Emissive(glow, 1.8f, 0.6f);
    }

    /// <summary>
    /// Both planes are always shown; nothing in this class hides them again.
    /// </summary>
    public void ShowLastMove(int from, int to)
    {
        _lastMove[0].Position = SquarePos(from) + new Vector3(0, 0.002f, 0);
        _lastMove[0].Visible = true;
        _lastMove[1].Position = SquarePos(to) + new Vector3(0, 0.002f, 0);
        _lastMove[1].Visible = true;
    }

    public void ShowSelection(int? sq)
    {
        // A null square hides the ring and leaves its position unchanged.
        Selection.Visible = sq.HasValue;
        if (sq is int s) Selection.Position = SquarePos(s) + new Vector3(0, 0.01f, 0);
    }

    /// <summary>
    /// Marks the king in check on <paramref name="kingSq"/>, or hides the mark when null.
    /// </summary>
    public void ShowCheck(int? kingSq)
    {
        CheckGlow.Visible = kingSq.HasValue;
        if (kingSq is int s) CheckGlow.Position = SquarePos(s) + new Vector3(0, 0.003f, 0);
    }

    /// <summary>
    /// Shows the legal targets: a dot on a quiet square, a ring on a capture.
    /// </summary>
    public void ShowLegal(IEnumerable<(int sq, bool capture)> targets)
    {
        // Old markers are queued for freeing rather than removed at once; an empty target list
        // just clears them.
        foreach (var d in _dots) d.QueueFree();
        _dots.Clear();

        foreach (var (sq, capture) in targets)
        {
            // Each call makes new meshes: a torus from 0.4 to 0.46 around a capture square, a flat
            // disc of radius 0.11 on a quiet one.
            Mesh table = capture
                ? new TorusMesh { InnerRadius = 0.4f, OuterRadius = 0.46f, Rings = 48 }
                : new CylinderMesh
                {
                    TopRadius = 0.11f, BottomRadius = 0.11f,
                    Height = 0.01f, RadialSegments = 24,
                };
            var marker = new MeshInstance3D
            {
                Mesh = table,
                MaterialOverride = capture ? _capMat : _dotMat,
                Position = SquarePos(sq) + new Vector3(0, 0.01f, 0),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            Root.AddChild(marker);
            _dots.Add(marker);
        }
    }
}
