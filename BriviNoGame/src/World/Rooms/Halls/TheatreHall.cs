/*
 * Builds one opera-house room under a new node named TheatreHall and adds it to the given root,
 * with every piece placed relative to the floor height passed in. Build first makes a set of
 * shared materials, then lays out the stage, pylons, header, sunburst and curtains on straight
 * coordinates. The wall panels, pilasters, cornice and balcony bays are placed around a ring
 * through OnRing and Box with a ring angle, and bays within an angle of the stage side are
 * skipped. Seat positions are collected into one list of transforms that two MultiMesh layers
 * share, and spot lights, omni lights and fog volumes are added last.
 */
using System.Collections.Generic;
using Godot;

namespace BriviNo.Game.World.Rooms.Halls;

/// <summary>
/// Opera hall, built in local space: stage at −Z, audience at +Z, floor at
/// y = floor. The drape is two shader-displaced cloth panels plus a valance
/// sharing one curtain shader; the seats are two MultiMesh layers sharing one
/// set of transforms; everything else is boxes, a few primitives, spot and omni
/// lights and volumetric fog.
/// </summary>
public static class TheatreHall
{
    /// <summary>
    /// WallR is the radius of the ring that carries the wall panels, pilasters, cornice and balcony
    /// bays; WallH is the height of the wall, pylons and pilasters.
    /// </summary>
    const float WallR = 300.0f, WallH = 262.0f;
    const float StageTop = 24.0f;
    /// <summary>
    /// StageBack is the more negative value, so the stage runs from z = −292 to z = −170, which is
    /// 122 deep.
    /// </summary>
    const float StageFront = -170.0f, StageBack = -292.0f;   // stage front / back edge
    /// <summary>
    /// Also used to clear the seats in front of the stage mouth, and as the range of the violet
    /// light.
    /// </summary>
    const float OpenHalf = 150.0f;                           // |x|<150 open front
    const float ArchH = 205f;

    public static void Build(Node3D root, float floor)
    {
        // Every y coordinate below is f plus a height, so the room can be raised or lowered as a
        // whole.
        float f = floor;   // everything in this room is mounted on the floor plane
        // ---- shared materials ------------------------------------------------
        var gold = new StandardMaterial3D {
            AlbedoColor = new Color(1f, 0.74f, 0.36f), Metallic = 1f, Roughness = 0.24f,
            NormalEnabled = true, NormalTexture = Tex.Get("reliefFine"), NormalScale = 0.25f,
            Uv1Triplanar = true, Uv1WorldTriplanar = true, Uv1Scale = Vector3.One * 0.05f };
        var goldDim = new StandardMaterial3D { AlbedoColor = new Color(0.62f, 0.44f, 0.20f),
            Metallic = 1f, Roughness = 0.4f };
        // Both marbles go through Marble with a texture key; the smaller UV scale on wallMarble
        // makes its pattern repeat less often per world unit than blackMarble's.
        var blackMarble = Marble("marble:#0b0a10:#5c5466:#a8823c", rough: 0.10f, scale: 0.016f);
        var wallMarble = Marble("marble:#1b1024:#463858:#8c6a36", rough: 0.18f, scale: 0.012f);
        var wood = new StandardMaterial3D {
            AlbedoTexture = Tex.Get("walnutLong"), Roughness = 0.32f,
            ClearcoatEnabled = true, Clearcoat = 0.6f,
            Uv1Triplanar = true, Uv1WorldTriplanar = true, Uv1Scale = Vector3.One * 0.02f };
        var velvet = new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.015f, 0.045f),
            Roughness = 0.95f, RimEnabled = true, Rim = 0.85f, RimTint = 0.35f,
            NormalEnabled = true, NormalTexture = Tex.Get("reliefFine"), NormalScale = 0.15f,
            Uv1Triplanar = true, Uv1Scale = Vector3.One * 0.2f };
        var back = new StandardMaterial3D { AlbedoColor = new Color(0.03f, 0.018f, 0.03f), Roughness = 0.9f };
        // Shared by the stage-lip glow strip and the sconce blades and bulbs, not by the curtains.
        // The colour is multiplied by 2.4, which pushes its channels past 1 so it reads as a glow.
        var glowMat = new StandardMaterial3D { ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(1f, 0.78f, 0.45f) * 2.4f };   // unshaded, over-bright glow

        var room = new Node3D { Name = "TheatreHall" };
        // All geometry hangs under room, so freeing this one node removes the whole hall.
        root.AddChild(room);

        // ---- floor & stage ----------------------------------------------------
        float stageDepth = StageFront - StageBack;
        // The box is centred at half its height, so its top lies at f + 24. Its z centre is −231
        // and its depth is 122, so it spans exactly StageBack to StageFront.
        Box(room, new Vector3(360, StageTop, stageDepth), new Vector3(0, f + StageTop * 0.5f, (StageFront + StageBack) / 2f), wood);
        // apron lip, base ribbon and the row of small front pillars
        Box(room, new Vector3(362, 3, 3), new Vector3(0, f + StageTop - 1.5f, StageFront - 1f), gold);
        Box(room, new Vector3(362, 2, 3), new Vector3(0, f + 3, StageFront - 1f), gold);
        // jp runs from −6 to 6, giving 13 pillars at x = −162 … 162 in steps of 27, just proud of
        // the stage front.
        for (int jp = -6; jp <= 6; jp++) Box(room, new Vector3(1.2f, 18, 2), new Vector3(jp * 27, f + 12f, StageFront + 0.2f), goldDim);

        // ---- glow strip along the stage lip
        Box(room, new Vector3(WallR, 2.2f, 2.2f), new Vector3(0, f + StageTop + 1.1f, StageFront + 2f), glowMat);

        // stepped marble blocks on both sides in front of the stage
        foreach (int side in new[] { -1, 1 })
            for (int rP = 0; rP < 4; rP++)
                Box(room, new Vector3(34, 6 * (rP + 1), 9), new Vector3(side * 160f, f + 3 * (rP + 1), StageFront + 36f - rP * 9), blackMarble);

        // Centred 112.5 above the stage top with a height of 225, so it stands on the stage (f +
        // 24 to f + 249) at z = −288, just inside the back edge.
        Box(room, new Vector3(320, 225, 4), new Vector3(0, f + StageTop + 112.5f, StageBack + 4f), back);

        // ---- flanking pylons: marble shaft with gold ribs, a sill, a plinth
        // at the arch height and a stepped cap on top.
        float pylonZ = StageFront - 6f;
        foreach (int side in new[] { -1, 1 }) {
            // At x = ±166 a 32-wide shaft spans |x| 150 to 182, so its inner face lines up with
            // OpenHalf.
            float dx = side * 166f;
            Box(room, new Vector3(32, WallH, 26), new Vector3(dx, f + WallH * 0.5f, pylonZ), blackMarble);           // shaft
            for (int ux = -1; ux <= 1; ux++)
                Box(room, new Vector3(2.2f, 232, 2), new Vector3(dx + ux * 8f, f + WallH * 0.5f, pylonZ + 13.5f), gold);
            Box(room, new Vector3(38, 10, 30), new Vector3(dx, f + 5, pylonZ), gold);                               // sill
            // Sits at f + 24 + 205 + 4 = f + 233, the arch height above the stage.
            Box(room, new Vector3(40, 8, 32), new Vector3(dx, f + StageTop + ArchH + 4, pylonZ), gold);             // plinth
            for (int dp = 0; dp < 4; dp++)
                Box(room, new Vector3(30 - dp * 7, 6, 22 - dp * 4), new Vector3(dx, f + WallH + 3f + dp * 6, pylonZ), dp % 2 == 0 ? gold : blackMarble);
        }

        // ---- CURTAIN HEADER + sunburst + curtains ----------------------------
        float headerY = f + StageTop + ArchH + 22f;
        // headerY is f + 251, so the 36-tall header spans f + 233 to f + 269; the two gold bands
        // sit on its lower and upper edges.
        Box(room, new Vector3(364, 36, 22), new Vector3(0, headerY, pylonZ), blackMarble);
        Box(room, new Vector3(364, 3, StageTop), new Vector3(0, headerY - 18, pylonZ), gold);
        Box(room, new Vector3(364, 3, StageTop), new Vector3(0, headerY + 18, pylonZ), gold);
        // gold sunburst on top of the header: alternating long/short rays,
        // a central disc and an outer ring
        var sun = new Node3D { Position = new Vector3(0, headerY + 18f, pylonZ + 4f), Name = "Sunburst" };
        room.AddChild(sun);
        // ray runs 0…16 inclusive, giving 17 rays at angles 0 to π, so the fan is a half circle
        // that ends on both sides level with the header.
        for (int ray = 0; ray <= 16; ray++)
        {
            float ra = Mathf.Pi * ray / 16f;
            float rl = ray % 2 == 0 ? 70 : 52;
            var rayMesh = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(3.2f, rl, 2f) }, MaterialOverride = gold,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(Mathf.Cos(ra) * (rl / 2f + 12f), Mathf.Sin(ra) * (rl / 2f + 12f), 0),
                Rotation = new Vector3(0, 0, ra - Mathf.Pi / 2f) };
            sun.AddChild(rayMesh);
        }
        // The 90° turn about X stands the disc up so its flat faces point along ±Z, toward the
        // audience.
        sun.AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 14f, BottomRadius = 14f, Height = 4f, RadialSegments = 40 },
            MaterialOverride = gold, RotationDegrees = new Vector3(90, 0, 0) });
        sun.AddChild(new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = 84f, OuterRadius = 87f, Rings = 64, RingSegments = 6 },
            MaterialOverride = gold, RotationDegrees = new Vector3(90, 0, 0), Scale = Vector3.One });
        // two hung cloth panels meeting at centre, both on the one curtain shader
        var curtainShader = GD.Load<Shader>("res://Shaders/Rooms/hall_curtain.gdshader");
        // curtainH is 205 + 24 − 20 = 209. Centred at f + 24 + 104.5, a panel spans from the stage
        // top up to f + 233.
        float curtainH = ArchH + StageTop - 20f;   // just shy of the plinths
        foreach (int side in new[] { -1, 1 })
        {
            var cloth = new ShaderMaterial { Shader = curtainShader };
            // The opposite seeds (±1.7) keep the two panels from moving in step.
            cloth.SetShaderParameter("seed", side * 1.7f);
            cloth.SetShaderParameter("gather", 1f);
            cloth.SetShaderParameter("height", curtainH);
            cloth.SetShaderParameter("width", 122f);
            // Orientation Z makes the plane upright in XY, facing +Z. The 160 × 40 subdivisions
            // give the shader enough vertices to displace.
            var gMesh = new PlaneMesh { Size = new Vector2(122f, curtainH), SubdivideWidth = 160, SubdivideDepth = 40,
                Orientation = PlaneMesh.OrientationEnum.Z };
            var curt = new MeshInstance3D { Mesh = gMesh, MaterialOverride = cloth,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 10f,
                Name = side < 0 ? "CurtainL" : "CurtainR", Position = new Vector3(side * 98f, f + StageTop + curtainH * 0.5f, StageFront - 22f), Scale = new Vector3(side, 1, 1) };
            room.AddChild(curt);
        }
        // the pelmet VALANCE: same curtain shader, shallow folds
        var valance = new ShaderMaterial { Shader = curtainShader };
        valance.SetShaderParameter("depth", 3.0f);
        valance.SetShaderParameter("height", 34f);
        valance.SetShaderParameter("folds", 0.3f);
        valance.SetShaderParameter("sway", 0.4f);
        // Centred at f + 215 with a height of 34, so it spans f + 198 to f + 232. At z = −184 it
        // hangs in front of the curtains at z = −192.
        var pelmet = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(304f, 34f),
                SubdivideWidth = 200, SubdivideDepth = 8, Orientation = PlaneMesh.OrientationEnum.Z },
            MaterialOverride = valance,
            Position = new Vector3(0f, f + StageTop + ArchH - 14f, StageFront - 14f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "Valance" };
        room.AddChild(pelmet);
        // Sits at f + 198, the lower edge of the valance, and 3 units in front of it.
        Box(room, new Vector3(304, 2.4f, 2.4f), new Vector3(0, f + StageTop + ArchH - 31f, StageFront - 11f), gold);   // curtain rod

        // ---- WALL: 48 marble panels on the ring (gap at the stage), each
        // with two thin gold fillets
        float panelW = Mathf.Tau * WallR / 48f + 1f;
        for (int wp = 0; wp < 48; wp++) {
            float aW = Mathf.Tau * (wp + 0.5f) / 48f;
            // With sector width ≈ 0.131 rad, panels 20 to 27 fall within 0.5 rad of π, so eight
            // panels are left out to open the stage side.
            if (Mathf.Abs(Mathf.AngleDifference(aW, Mathf.Pi)) < 0.5f) continue;  // stage gap
            // The radius is WallR + 4 and the panel is 8 deep, so it spans 300 to 308 and its
            // inner face lies on the ring.
            var pan = OnRing(aW, WallR + 4f);
            Box(room, new Vector3(panelW, WallH, 8), new Vector3(pan.X, f + WallH * 0.5f, pan.Z), wallMarble, aW);
            var fil = OnRing(aW, WallR - 0.5f);
            // At radius 299.5 and 1 deep, the fillets lie on the panel's inner face at f + 40 and
            // f + 232.
            Box(room, new Vector3(panelW - 12f, 1.6f, 1), new Vector3(fil.X, f + 40f, fil.Z), gold, aW);
            Box(room, new Vector3(panelW - 12f, 1.6f, 1), new Vector3(fil.X, f + WallH - 30f, fil.Z), gold, aW);
        }

        // ---- PILASTERS: marble shafts with gold base, capital and ribs, each
        // carrying a glowing fan sconce; every other one lit, at most 10 lights
        int lamps = 0;
        // Pilasters sit every 15°. Indices 10 to 14 fall inside 0.6 rad of π and are skipped,
        // leaving 19.
        for (int pp = 0; pp < 24; pp++) {
            float aS = Mathf.Tau * pp / 24f;
            if (Mathf.Abs(Mathf.AngleDifference(aS, Mathf.Pi)) < 0.6f) continue;  // stage gap
            // At radius 294 and 12 deep, the shaft spans 288 to 300, against the inner face of the
            // wall.
            var foot = OnRing(aS, 294f);
            Box(room, new Vector3(16, WallH, 12), new Vector3(foot.X, f + WallH * 0.5f, foot.Z), blackMarble, aS);
            Box(room, new Vector3(20, 8, 15), new Vector3(foot.X, f + 4f, foot.Z), gold, aS);
            Box(room, new Vector3(20, 6, 15), new Vector3(foot.X, f + WallH - 3f, foot.Z), gold, aS);
            for (int side = -1; side <= 1; side += 2)
                Box(room, new Vector3(1.6f, 232, 1), OnRing(aS, 287.5f) + new Vector3(0, f + WallH * 0.5f, 0) + Tangent(aS) * side * 5f, gold, aS);
            // A Y rotation of aS + π turns the sconce's local +Z toward the centre of the room, so
            // the light at local z = 6 sits 6 units into the room.
            var sconce = new Node3D { Position = OnRing(aS, 287f) + new Vector3(0, f + 128f, 0), Rotation = new Vector3(0, aS + Mathf.Pi, 0) };
            room.AddChild(sconce);
            for (int fv = 0; fv < 7; fv++) {
                // The angles run from 0.15π to 0.85π in six equal steps, so the seven blades form
                // an upward fan of radius 8, alternating glow and gold.
                float fa = Mathf.Pi * (0.15f + 0.7f * fv / 6f);
                sconce.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(1.6f, 16f, 1.2f) },
                    MaterialOverride = fv % 2 == 0 ? glowMat : gold,
                    Position = new Vector3(Mathf.Cos(fa) * 8f, Mathf.Sin(fa) * 8f, 0),
                    Rotation = new Vector3(0, 0, fa - Mathf.Pi / 2f),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            }
            sconce.AddChild(new MeshInstance3D { Mesh = new SphereMesh { Radius = 2.6f, Height = 5.2f }, MaterialOverride = glowMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            // The light goes only on even indices that survive the gap (0–8 and 16–22), which
            // gives nine lights. The counter keeps the total at no more than 10.
            if (pp % 2 == 0 && lamps < 10) {
                sconce.AddChild(new OmniLight3D { LightColor = new Color("#ffb36a"), LightEnergy = 2.2f,
                    OmniRange = 110f, OmniAttenuation = 1.6f, Position = new Vector3(0, 0, 6),
                    ShadowEnabled = false, LightVolumetricFogEnergy = 0.6f });
                lamps++;
            }
        }

        // ---- CORNICE: gold band along the top of the wall, all the way round
        for (int cc = 0; cc < 48; cc++) {
            // The cornice has no stage-gap test, so the band runs all the way round. It is 6 tall
            // from f + 262, on top of the wall.
            float aC = Mathf.Tau * (cc + 0.5f) / 48f;
            var cor = OnRing(aC, 296f);
            Box(room, new Vector3(panelW + 1f, 6, 14), new Vector3(cor.X, f + WallH + 3f, cor.Z), gold, aC);
        }

        // ---- BALCONY TIERS: two rings of ledges at two heights, each bay a
        // marble slab along its ring tangent with a fronting panel, gold rails
        // and a gold stud on every other bay.
        foreach (var (radius, depth) in new[] { (95f, 46f), (172f, 40f) })
        {
            float frontRadius = WallR - depth;
            // Each bay gets a 1/72 share of the circumference at the slab's mid-radius, plus 0.6
            // of overlap. For depth 46: 2π·277/72 + 0.6 ≈ 24.8.
            float slabWidth = Mathf.Tau * (WallR - depth / 2f) / 72f + 0.6f;
            float frontWidth = Mathf.Tau * (WallR - depth) / 72f + 0.6f;
            for (int cp = 0; cp < 72; cp++) {
                float aP = Mathf.Tau * (cp + 0.5f) / 72f;
                // Sectors are ≈ 0.087 rad wide, so bays 28 to 43 (16 bays) fall within 0.72 rad of
                // π and are skipped.
                if (Mathf.Abs(Mathf.AngleDifference(aP, Mathf.Pi)) < 0.72f) continue;  // stage gap
                var slabPos = OnRing(aP, WallR - depth / 2f);
                Box(room, new Vector3(slabWidth, 6f, depth), new Vector3(slabPos.X, f + radius, slabPos.Z), blackMarble, aP);
                var frontPos = OnRing(aP, frontRadius);
                // The front panel spans f + radius − 1 to f + radius + 19, between the top rail at
                // +20 and the bottom rail at +2.
                Box(room, new Vector3(frontWidth, 20, 3f), new Vector3(frontPos.X, f + radius + 9f, frontPos.Z), wallMarble, aP);
                Box(room, new Vector3(frontWidth, 2.2f, 4f), new Vector3(frontPos.X, f + radius + 20f, frontPos.Z), gold, aP);
                Box(room, new Vector3(frontWidth, 1.4f, 3.4f), new Vector3(frontPos.X, f + radius + 2f, frontPos.Z), gold, aP);
                if (cp % 2 == 0)
                    Box(room, new Vector3(1.2f, 14, 1), OnRing(aP, frontRadius - 1.8f) + new Vector3(0, f + radius + 9f, 0), gold, aP);
            }
        }

        // ---- SEATS: rows on a grid clipped to the audience ring, two
        // MultiMesh layers (velvet body, gold trim) sharing the transforms
        var (seatBody, seatTrim) = SeatMeshes();
        var xforms = new List<Transform3D>();
        const float rowStep = 22f;
        // Candidate rows are at z = −125, −103, … 271 (19 rows). Columns are at x = −272, −259, …
        // 261 (42 per row).
        for (float gz = -125f; gz < 275f; gz += rowStep)
            for (float x = -272f; x <= 272f; x += 13f)
            {
                float rr = Mathf.Sqrt(x*x + gz*gz);
                // Keeps only points whose distance from the room centre lies between 125 and 278,
                // which is inside the wall ring.
                if (rr < 125f || rr > 278f) continue;
                if (gz < 40f && Mathf.Abs(x) < OpenHalf) continue;             // proscenium mouth clear forward
                // Clears a centre aisle (|x| < 9) and two side aisles (|x| between 104 and 120).
                if (Mathf.Abs(x) < 9f || Mathf.Abs(Mathf.Abs(x) - 112f) < 8f) continue;  // aisles clear
                // Only the first row, z = −125, is below −110, so this trims just its outer ends.
                if (gz < -110f && Mathf.Abs(x) > 130f) continue;                 // side corners clear
                // The identity basis leaves every seat facing −Z, the stage side, because the seat
                // mesh puts its back rest at +Z.
                xforms.Add(new Transform3D(Basis.Identity, new Vector3(x, f, gz)));
            }
        // Both layers read the same transform list, so instance i of the trim lines up with
        // instance i of the body.
        foreach (var (seatMesh, seatMat) in new (Mesh, Material)[] { (seatBody, velvet), (seatTrim, gold) })
        {
            // The initializer runs in the order written, so the transform format is set before
            // InstanceCount, and the count is set before any SetInstanceTransform. An empty list
            // gives zero instances.
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = seatMesh,
                InstanceCount = xforms.Count };
            for (int si = 0; si < xforms.Count; si++) mm.SetInstanceTransform(si, xforms[si]);
            room.AddChild(new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = seatMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "Seats" });
        }

        // ---- STAGE SPOTS: three coloured spots high above the house ----------
        foreach (var (cx, hex) in new[] { (-130f, "#ffd6a0"), (130f, "#ffc2d6"), (0f, "#e8d8ff") })
        {
            var sl = new SpotLight3D { LightColor = new Color(hex), LightEnergy = 9f,
                SpotRange = 520f, SpotAngle = 13f, SpotAngleAttenuation = 0.7f,
                SpotAttenuation = 0.4f, ShadowEnabled = false, LightVolumetricFogEnergy = 3.5f,
                Position = new Vector3(cx, f + 245f, 150f) };
            room.AddChild(sl);
            // The target x is cx scaled by 0.25, so the side spots converge inward. For example,
            // the spot at x = −130 aims at x = −32.5, y = f + 64, z = −220.
            sl.LookAtFromPosition(sl.Position, new Vector3(cx * 0.25f, f + StageTop + 40f, -220f), Vector3.Up);
        }
        // ---- LIGHT: warm wash at the stage front + violet glow behind it
        var amber = new OmniLight3D { LightColor = new Color("#ffcf8a"), LightEnergy = 3.5f,
            OmniRange = 120f, OmniAttenuation = 1.3f, ShadowEnabled = false,
            Position = new Vector3(0, f + StageTop + 12, StageFront + 10) };
        room.AddChild(amber);
        var violet = new OmniLight3D { LightColor = new Color("#7a4cff"), LightEnergy = 2.5f,
            OmniRange = OpenHalf, OmniAttenuation = 1.2f, ShadowEnabled = false, LightVolumetricFogEnergy = 2f,
            Position = new Vector3(0, f + StageTop + 120, StageBack + 30) };
        room.AddChild(violet);

        // ---- atmosphere: fog over the stage + high haze over the house --
        var stageFog = new FogMaterial { Density = 0.012f, Albedo = new Color("#e8dccb"),
            HeightFalloff = 0f, EdgeFade = 0.4f };
        room.AddChild(new FogVolume { Size = new Vector3(420, 260, 200), Material = stageFog,
            Position = new Vector3(0, f + WallR * 0.50f, StageFront - 40f), Shape = RenderingServer.FogVolumeShape.Ellipsoid });
        var houseHaze = new FogMaterial { Density = 0.0025f, Albedo = new Color("#d8c8b8"), EdgeFade = 0.5f };
        // The haze is a thinner ellipsoid centred over the room middle, spanning f + 140 to f +
        // 260 in height.
        room.AddChild(new FogVolume { Size = new Vector3(560,120, 560), Material = houseHaze,
            Position = new Vector3(0, f + 200f, 0), Shape = RenderingServer.FogVolumeShape.Ellipsoid });
    }

    /// <summary>Polished, clear-coated marble with world-triplanar mapping.</summary>
    static StandardMaterial3D Marble(string tex, float rough, float scale) => new() {
        AlbedoTexture = Tex.Get(tex), Roughness = rough, Metallic = 0.05f,
        ClearcoatEnabled = true, Clearcoat = 0.5f, ClearcoatRoughness = 0.2f,
        Uv1Triplanar = true, Uv1WorldTriplanar = true, Uv1Scale = Vector3.One * scale };

    /// Point on a ring of radius r at angle a (local space, a=0 → +Z, a=π → the stage side).
    static Vector3 OnRing(float a, float r) => new(Mathf.Sin(a) * r, 0, Mathf.Cos(a) * r);
    /// <summary>
    /// Unit direction along the ring at angle a. It equals the local +X axis of a node turned by a
    /// about Y, which is why Box widths run along the wall.
    /// </summary>
    static Vector3 Tangent(float a) => new(Mathf.Cos(a), 0, -Mathf.Sin(a));

    /// <summary>
    /// With the default NaN the box stays axis-aligned. Given an angle, the Y rotation puts size.X
    /// along Tangent(angle) and size.Z along the radius, so X is the length along the wall and Z
    /// the depth into it.
    /// </summary>
    static void Box(Node3D parent, Vector3 size, Vector3 pos, Material mat, float ringAngle = float.NaN)
    {
        var mi = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, MaterialOverride = mat, Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        if (!float.IsNaN(ringAngle)) mi.Rotation = new Vector3(0, ringAngle, 0);
        parent.AddChild(mi);
    }

    // ---- MultiMesh seat halves --------------------------------------------------
    static (Mesh body, Mesh trim) SeatMeshes()
    {
        // body: plinth + tilted back rest + two arm rests
        var bodyMesh = MergeBoxes((new Vector3(10.5f, 3.2f, 10f), new Vector3(0, 8.5f, -1), 0f),
            (new Vector3(10.5f, 17f, 3.2f), new Vector3(0, 17f, 4.6f), -0.18f),    // back rest, tilted
            (new Vector3(1.6f, 3f, 10f), new Vector3(-6.2f, 12.5f, 0), 0f),
            (new Vector3(1.6f, 3f, 10f), new Vector3(6.2f, 12.5f, 0), 0f));
        // trim: rail on top of the back rest + four legs
        var trimMesh = MergeBoxes((new Vector3(11f, 1.2f, 3.4f), new Vector3(0, 25.6f, 6.1f), -0.18f),
            (new Vector3(1.2f, 8, 1.2f), new Vector3(-6.2f, 4, 3), 0f), (new Vector3(1.2f, 8, 1.2f), new Vector3(6.2f, 4, 3), 0f),
            (new Vector3(1.2f, 8, 1.2f), new Vector3(-6.2f, 4, -4), 0f), (new Vector3(1.2f, 8, 1.2f), new Vector3(6.2f, 4, -4), 0f));
        return (bodyMesh, trimMesh);
    }

    /// <summary>
    /// Bakes several boxes into one single-surface mesh, so one MultiMesh instance or one material
    /// override covers all of them.
    /// </summary>
    internal static Mesh MergeBoxes(params (Vector3 size, Vector3 pos, float pitch)[] parts)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        foreach (var (size, pos, pitch) in parts)
        {
            var bm = new BoxMesh { Size = size };
            // pitch is a rotation about X in radians, applied before the offset; −0.18 is about
            // 10.3°.
            var t = new Transform3D(Basis.FromEuler(new Vector3(pitch, 0, 0)), pos);
            // A BoxMesh has one surface, index 0, which is copied in with transform t; its flat face
            // normals come along, turned by t, so none are generated (that would average them at
            // the corners).
            st.AppendFrom(bm, 0, t);
        }
        // Commit returns a new mesh built from everything appended since Begin.
        return st.Commit();
    }
}
