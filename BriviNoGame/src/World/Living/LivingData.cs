/*
 * Reads gzip-compressed JSON packages into shared, cached data and turns that data into Godot
 * scene subtrees. `Prefetch` can start the decompress and JSON walk on a pool thread. `Load` then
 * joins that task or parses inline, calls `Finish` to bake textures and materials, and caches the
 * result under `Gate`, failures included. `Instantiate` walks the node table through `Build`,
 * creating mesh, multimesh, light or plain nodes; it gets geometry lazily through
 * `MeshOf`/`BuildMesh` and registers every node with a `LivingPlayer`. Every instance of a package
 * shares its materials, so `UpdateMaterials` writes their animated parameters at most once per
 * process frame, using the frame pair and weight from `Sample`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;

namespace BriviNo.Game.World.Living;

///<summary>One `.lvg` package, fully loaded: node hierarchy, baked meshes, materials,
/// and per-node / per-material keyframe tracks. `Instantiate` builds a FRESH subtree
/// driven by a `LivingPlayer` — the parsed data and its baked resources are shared and
/// cached, exactly like a glTF `PackedScene`: all mutable animation state lives in the
/// player instance.</summary>
public sealed class LivingData
{
	// ---------------------------------------------------------------- cache

	private static readonly Dictionary<string, LivingData> Cache = [];
	/// <summary>
	/// Parses in flight from `Prefetch`, keyed like `Cache` by "kind/id"; `Load` moves the result
	/// into `Cache` and drops the entry under the same lock.
	/// </summary>
	private static readonly Dictionary<string, Task<LivingData>> Pending = [];
	/// <summary>
	/// Guards `Cache` and `Pending` only; parsing and baking run outside the lock, so a slow
	/// package doesn't block lookups of others.
	/// </summary>
	private static readonly object Gate = new();

	// ------------------------------------------------------------- shaders

	private static readonly Dictionary<string, Shader> ShaderCache = [];

	/// <summary>
	/// Point-sprite shader template. `{BLEND}` is replaced by "blend_add, " or nothing before use,
	/// and the result goes through `QuadPoints`, which relies on the view-space `mv` declared in
	/// `vertex()`. With `att` on, size shrinks with depth: size 2 at view depth 10 on a
	/// 1080-pixel-high viewport gives 2 × 540 / 10 = 108 pixels.
	/// </summary>
	private const string PointsCode = """
		shader_type spatial;
		render_mode unshaded, cull_disabled, {BLEND}depth_draw_never, fog_disabled, shadows_disabled;
		uniform vec3 color = vec3(1.0); uniform float opacity = 1.0; uniform float size = 1.0; uniform bool att = true; uniform bool vc = false;
		uniform sampler2D map : source_color, filter_linear_mipmap; uniform bool has_map = false;
		void vertex() { vec4 mv = MODELVIEW_MATRIX * vec4(VERTEX, 1.0); POSITION = PROJECTION_MATRIX * mv; POINT_SIZE = att ? size * VIEWPORT_SIZE.y * 0.5 / max(-mv.z, 0.001) : size; }
		void fragment() { vec4 c = vec4(color, opacity); if (has_map) c *= texture(map, vec2(POINT_COORD.x, 1.0 - POINT_COORD.y)); if (vc) c.rgb *= COLOR.rgb; ALBEDO = c.rgb; ALPHA = clamp(c.a, 0.0, 1.0); }
		""";

	/// <summary>
	/// Captures the right-hand side of a `POINT_SIZE = ...;` statement as group 1, stopping at the
	/// first semicolon.
	/// </summary>
	private static readonly Regex PointSizeRx = new("POINT_SIZE\\s*=\\s*([^;]+);");
	/// <summary>Shader code written for point primitives reads `POINT_COORD` and writes
	/// `POINT_SIZE`, neither of which applies to the quads `BuildMesh` expands points into.
	/// This rewrites such code: POINT_COORD is reconstructed from the quad UVs
	/// (quad = {(0,0),(1,0),(1,1),(0,1)}); a `POINT_SIZE = X;` statement becomes a per-corner
	/// clip-space offset of `POSITION`; `cull_back` → `cull_disabled`.</summary>
	internal static string QuadPoints(string code)
	{
		// Code without `POINT_SIZE` is returned untouched, including any `POINT_COORD` or
		// `cull_back` it contains.
		if (!code.Contains("POINT_SIZE"))
		{
			return code;
		}

		// The replacement block refers to `mv`, so the shader must have a view-space `mv` in scope
		// where POINT_SIZE was written. Each corner moves by (UV - 0.5) × size, scaled by view
		// depth and the projection's vertical scale so the quad spans about `ps_` pixels; e.g. the
		// UV (1,1) corner moves by +0.5 × size on both axes.
		code = PointSizeRx.Replace(code, m => "{ float ps_ = (" + m.Groups[1].Value +
			"); POSITION = PROJECTION_MATRIX * (mv + vec4((UV - .5) * ps_ * -mv.z / (VIEWPORT_SIZE.y * .5 * PROJECTION_MATRIX[1][1]), 0., 0.)); }");
		code = code.Replace("POINT_COORD", "vec2(UV.x, 1. - UV.y)");
		code = code.Replace("cull_back", "cull_disabled");

		// The mode is added only when a `render_mode ` line exists; a shader without one gets no
		// culling change.
		if (!code.Contains("cull_disabled"))
		{
			code = code.Replace("render_mode ", "render_mode cull_disabled, ");
		}

		return code;
	}

	public static string PathOf(string kind, string id)
		=> $"res://Assets/Living/{kind}s/{id}.lvg";

	#region Instance reading

	///<summary>True if the package exists (false → the renderer falls back to the .tres).</summary>
	public static bool Exists(string kind, string id)
		=> Godot.FileAccess.FileExists(PathOf(kind, id));

	///<summary>Fire-and-forget decompress + JSON walk ahead of the first `Load` — the parse
	/// runs on a pool thread. `Load`'s sync path does the same work inline for anything
	/// unprefetched.</summary>
	public static void Prefetch(string kind, string id)
	{
		// Null or empty ids are ignored here, while `Load` still tries to parse them.
		if (string.IsNullOrEmpty(id))
		{
			return;
		}

		var key = kind + "/" + id;

		// This first check skips the file probe for keys that are already loaded or in flight.
		lock (Gate)
		{
			if (Cache.ContainsKey(key) || Pending.ContainsKey(key))
			{
				return;
			}
		}

		if (!Exists(kind, id))
		{
			return;
		}

		var path = PathOf(kind, id);

		// Checked again because another thread may have started or finished the same key between
		// the two locks; this keeps one parse task per key.
		lock (Gate)
		{
			if (!Cache.ContainsKey(key) && !Pending.ContainsKey(key))
			{
				// Only `Parse` runs on the pool thread; `Finish`, which creates the Godot textures
				// and materials, waits for `Load`.
				Pending[key] = Task.Run(() => Parse(path));
			}
		}
	}

	///<summary>Parsed (and cached) package for `(kind, id)`, or null on failure. Safe to
	/// probe for existence first with `Exists`.</summary>
	public static LivingData? Load(string kind, string id)
	{
		// Same key format as `Prefetch`, so a prefetched parse is picked up instead of being
		// repeated.
		var key = kind + "/" + id;
		Task<LivingData>? pending;
		lock (Gate)
		{
			if (Cache.TryGetValue(key, out var hit))
			{
				return hit;
			}

			// Read under the lock but awaited outside it, so lookups of other keys aren't held up
			// while this one finishes.
			Pending.TryGetValue(key, out pending);
		}

		LivingData? built;
		try
		{
			// `GetResult` blocks until the prefetched parse completes and rethrows its exception
			// unwrapped, so both paths land in the same catch.
			built = pending != null ? pending.GetAwaiter().GetResult() : Parse(PathOf(kind, id));
			// A null result (empty file) skips baking and is cached as null.
			built?.Finish();
		}
		catch (Exception e)
		{
			GD.PushWarning($"Living {key}: {e.Message}");
			built = null;
		}

		lock (Gate)
		{
			// A cached null makes later `Load` calls return null at once without reading the file
			// again; only `ReleaseAll` clears it.
			Cache[key] = built; // failures cached too.
			Pending.Remove(key);
		}

		return built;
	}

	private static LivingData? Parse(string path)
	{
		// Decompress straight into the JsonDocument's parser (no inflated scratch buffer
		// to hold next to the document during the walk).
		var gz = Godot.FileAccess.GetFileAsBytes(path);
		// An empty byte array (missing or unreadable file) yields null rather than a decompression
		// error.
		if (gz.Length == 0) return null;
		using var json = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
		using var doc = JsonDocument.Parse(json);
		var data = new LivingData();
		// Cloned so the elements kept in `Geoms`, `Meta` and the material JSON stay valid after
		// the document is disposed at the end of this method.
		data.Read(doc.RootElement.Clone());
		return data;
	}

	// Sections are the base64 of raw little-endian arrays: ONE FromBase64String + a block
	// copy each, instead of per-element parsing.

	internal static float[] F32(string b64)
	{
		// The length is bytes / 4, so a trailing partial float is dropped; e.g. 10 bytes give 2
		// floats.
		var raw = Convert.FromBase64String(b64);
		var arr = new float[raw.Length / 4];
		Buffer.BlockCopy(raw, 0, arr, 0, arr.Length * 4);

		return arr;
	}

	// Quantized rot/trans track: per-channel base + u16×(range/65535).
	internal static float[] TrackData(JsonElement t)
	{
		// Without a `q` entry the track is stored as plain floats.
		var raw = t.GetProperty("d").GetString();
		if (!t.TryGetProperty("q", out _)) return F32(raw!);
		var o = Arr(t.GetProperty("q")); var r = Arr(t.GetProperty("qr"));
		var N = o.Length; var dq = new float[N];
		// Per-channel step is range / 65535, so u16 0 maps to the base and 65535 maps to base +
		// range.
		for (var j = 0; j < N; ++j) dq[j] = r[j] / 65535f;
		var b = Convert.FromBase64String(raw!); var L = b.Length / 2;
		// Values are little-endian u16s that cycle through the N channels; e.g. base -1, range 2
		// and u16 32768 give -1 + 32768 × 2/65535 ≈ 0.00002.
		var d = new float[L]; for (int i = 0, j = 0; i < L; ++i) { d[i] = o[j] + (b[2*i] | b[2*i+1] << 8) * dq[j]; if (++j == N) j = 0; }
		return d;
	}

	/// <summary>
	/// Same block copy as `F32`, read as 32-bit integers for index lists.
	/// </summary>
	private static int[] U32(string b64)
	{
		var raw = Convert.FromBase64String(b64);
		var arr = new int[raw.Length / 4];
		Buffer.BlockCopy(raw, 0, arr, 0, arr.Length * 4);

		return arr;
	}

	// Tolerant accessors: keys the pipeline omits fall back to the given defaults.
	private static float Fl(JsonElement e, string k, float def = 0f) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : def;
	/// <summary>
	/// A present key counts as true only for JSON true or a non-zero number; false, null or a
	/// string give false, not the default.
	/// </summary>
	private static bool Bo(JsonElement e, string k, bool def = false) => e.TryGetProperty(k, out var v) ? v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0) : def;
	/// <summary>
	/// Numbers are read as doubles and truncated, so 2.9 gives 2; a missing or non-numeric key
	/// gives the default.
	/// </summary>
	private static int In(JsonElement e, string k, int def = -1) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : def;

	#endregion

	// ------------------------------------------------------- building

	internal static Color Col(float[] a) => new Color(a[0], a[1], a[2], 1f).LinearToSrgb();
	/// <summary>
	/// Throws if the element isn't an array of numbers; callers index the result without length
	/// checks.
	/// </summary>
	private static float[] Arr(JsonElement e) => [.. e.EnumerateArray().Select(x => x.GetSingle())];

	private static Vector3 V3(JsonElement e)
	{
		var a = Arr(e);
		return new Vector3(a[0], a[1], a[2]);
	}

	/// <summary>
	/// One entry of the package's flat node table. `Parent` is an index into the same array (-1 for
	/// none), and `Read` fills `Children` once all nodes exist.
	/// </summary>
	internal sealed class Node
	{
		public string Name = "", Kind = "g";
		public int Parent = -1, Geom = -1, Mat = -1, Count;
		public Vector3 P, S = Vector3.One;
		public Quaternion Q = Quaternion.Identity;
		public bool Vis = true, Cast;
		public readonly List<int> Children = [];
		public float[]? Im, Ic; // i-node instancing (baked instance matrices / colors)
		public Color LightColor; public float LightI, LightD, LightDecay;
	}

	internal sealed class Track { public string K = ""; public int N; public float[] D = []; }
	/// <summary>
	/// `D` holds `N` floats per frame, laid out frame after frame; `UpdateMaterials` reads frame f
	/// starting at f × N.
	/// </summary>
	internal sealed class MatTrack { public int Mat, N; public string Key = ""; public float[] D = []; }
	/// <summary>
	/// `UMap` maps a package uniform name to the shader parameter it is written to; `Injected`
	/// marks a shader-code material that also takes the base_* inputs of a standard one.
	/// </summary>
	internal sealed class MatInfo { public string T = ""; public bool Injected; public Dictionary<string, string> UMap = []; }
	internal Node[] Nodes = [];
	internal Mesh?[] Meshes = [];
	internal Material?[] Mats = [];
	internal MatInfo[] MatInfos = [];
	internal List<Track>[] TracksByNode = [];
	internal List<MatTrack> MatTracks = [];
	internal JsonElement[] Geoms = [];
	public string Kind = "", Id = "";
	public float Loop, Fps;
	public int Frames;
	public JsonElement Meta;
	/// <summary>
	/// Last process frame in which `UpdateMaterials` ran; it starts at MaxValue so the first call
	/// always proceeds.
	/// </summary>
	private ulong _matFrame = ulong.MaxValue;
	/// <summary>
	/// Parse-time sources, emptied by `Finish` once the textures and materials are baked.
	/// </summary>
	private Image?[] _images = [];
	private JsonElement[] _matJson = [];

	private void Read(JsonElement r)
	{
		// Missing keys default to a 24-unit loop at 15 fps with one frame.
		Loop = Fl(r, "loop", 24f);
		Fps = Fl(r, "fps", 15f);
		Frames = In(r, "frames", 1);
		Meta = r.GetProperty("meta");
		Kind = Meta.TryGetProperty("kind", out var mk) ? mk.GetString() ?? "" : "";
		Id = Meta.TryGetProperty("id", out var mi) ? mi.GetString() ?? "" : "";
		Geoms = [.. r.GetProperty("geoms").EnumerateArray()];
		_images = [.. r.GetProperty("texs").EnumerateArray().Select(DecodeTex)];
		_matJson = [.. r.GetProperty("mats").EnumerateArray()];
		// Nodes are read first and linked afterwards, so a parent may come after its child in the
		// array.
		Nodes = [.. r.GetProperty("nodes").EnumerateArray().Select(ReadNode)];
		for (var i = 0; i < Nodes.Length; ++i) if (Nodes[i].Parent >= 0) Nodes[Nodes[i].Parent].Children.Add(i);
		// One slot per geometry, left null until `MeshOf` builds it.
		Meshes = new Mesh[Geoms.Length];
		TracksByNode = [.. Nodes.Select(_ => new List<Track>())];
		foreach (var t in r.GetProperty("tracks").EnumerateArray())
		{
			// Tracks are grouped by node index; a track's `n` defaults to 0 here, while material
			// tracks default to 1 below.
			TracksByNode[In(t, "node")].Add(new Track { K = t.GetProperty("k").GetString()!, N = In(t, "n", 0), D = TrackData(t) });
		}

		foreach (var t in r.GetProperty("matTracks").EnumerateArray())
		{
			MatTracks.Add(new MatTrack { Mat = In(t, "mat"), Key = t.GetProperty("key").GetString()!, N = In(t, "n", 1), D = F32(t.GetProperty("d").GetString()!) });
		}
	}

	private static Node ReadNode(JsonElement e)
	{
		var n = new Node
		{
			Name = e.GetProperty("name").GetString() ?? "", Kind = e.GetProperty("k").GetString() ?? "g",
			Parent = In(e, "parent"), Geom = In(e, "geom"), Mat = In(e, "mat"), Count = In(e, "count", 0),
			P = V3(e.GetProperty("p")), S = V3(e.GetProperty("s")), Vis = Bo(e, "vis", true), Cast = Bo(e, "cast"),
			Q = new(Arr(e.GetProperty("q"))[0], Arr(e.GetProperty("q"))[1], Arr(e.GetProperty("q"))[2], Arr(e.GetProperty("q"))[3])
		};
		// Normalized because the stored values need not be unit length, and a Node3D rotation
		// expects a unit quaternion.
		n.Q = n.Q.Normalized();
		if (e.TryGetProperty("im", out var im)) n.Im = F32(im.GetString()!);
		if (e.TryGetProperty("ic", out var ic)) n.Ic = F32(ic.GetString()!);
		// The light color is converted to sRGB like material colors; intensity defaults to 1,
		// distance to 0 and decay to 2.
		if (e.TryGetProperty("light", out var l)) { n.LightColor = Col(Arr(l.GetProperty("c"))); n.LightI = Fl(l, "i", 1f); n.LightD = Fl(l, "d"); n.LightDecay = Fl(l, "decay", 2f); }
		return n;
	}

	private static Image? DecodeTex(JsonElement t)
	{
		var img = new Image();

		// A failed decode keeps a null slot, so the texture indices used by materials stay
		// aligned.
		if (img.LoadPngFromBuffer(Convert.FromBase64String(t.GetProperty("png").GetString()!)) != Error.Ok)
		{
			return null;
		}

		// Mipmaps are generated here on the parsing thread, before `Finish` turns the image into a
		// texture.
		img.GenerateMipmaps();
		return img;
	}

	// Bakes textures and materials once; the parse-time sources are dropped afterwards.
	private void Finish()
	{
		// A package that is already baked has no material JSON left and a filled `Mats`. A package
		// with no materials at all passes this check and simply rebuilds two empty arrays.
		if (_matJson.Length == 0 && Mats.Length != 0)
		{
			return;
		}

		// Textures are created once and shared by every material of this package; a null image
		// stays null.
		var texs = _images.Select(i => i != null ? ImageTexture.CreateFromImage(i) : null).ToArray();
		Mats = new Material[_matJson.Length];
		MatInfos = new MatInfo[_matJson.Length];
		for (var i = 0; i < _matJson.Length; ++i)
		{
			(Mats[i], MatInfos[i]) = BuildMat(_matJson[i], texs);
		}

		_images = [];
		_matJson = [];
		// Meshes are built lazily (MeshOf).
	}

	///<summary>Disposes every cached package's baked materials and meshes and the shared
	/// shaders, and empties the caches.</summary>
	public static void ReleaseAll()
	{
		lock (Gate)
		{
			foreach (var d in Cache.Values)
			{
				if (d != null)
				{
					foreach (var m in d.Mats)
					{
						m?.Dispose();
					}

					foreach (var m in d.Meshes)
					{
						m?.Dispose();
					}

					// The arrays are emptied so a `LivingData` still held elsewhere no longer
					// reaches the disposed resources through them.
					d.Mats = [];
					d.Meshes = [];
				}
			}

			// With both maps cleared, the next `Load` reads and bakes every package again.
			Cache.Clear();
			Pending.Clear();
		}

		// Materials are disposed first, then the shaders they referenced.
		foreach (var s in ShaderCache.Values)
		{
			s.Dispose();
		}

		ShaderCache.Clear();
	}

	// Shaders: one Shader per distinct code, shared by every material using it.
	internal static Shader ShaderOf(string code)
	{
		// Keyed by the full shader text, so materials whose code differs after `QuadPoints` or
		// blend substitution get separate shaders.
		if (!ShaderCache.TryGetValue(code, out var s))
		{
			ShaderCache[code] = s = new Shader { Code = code };
		}

		return s;
	}

	// Typed uniform values: textures resolve via the package's texture array; an unknown
	// type or a missing texture yields Nil, which skips the parameter.
	private static Variant UVal(JsonElement u, Texture2D?[] texs)
	{
		// Type tags are f float, v2/v3/v4 vectors, c color (read as a plain linear Vector3), tex
		// texture index, and v3a/fa arrays.
		var t = u.GetProperty("t").GetString();
		var v = u.GetProperty("v");
		switch (t)
		{
			case "f":
				return v.GetSingle();
			case "v3":
			case "c":
				return V3(v);
			case "v2":
			{
				var a = Arr(v);
				return new Vector2(a[0], a[1]);
			}
			case "v4":
			{
				var a = Arr(v);
				return new Vector4(a[0], a[1], a[2], a[3]);
			}
			case "tex":
			{
				var ti = (int)v.GetDouble();
				// An out-of-range index or a texture that failed to decode gives Nil, and the
				// caller skips that parameter.
				return ti >= 0 && ti < texs.Length && texs[ti] is { } tx ? tx : default(Variant);
			}
			// Array params.
			case "v3a":
				return v.EnumerateArray().Select(x => V3(x)).ToArray();
			case "fa":
				return Arr(v);
			default:
				return default;
		}
	}

	/// <summary>
	/// Three branches run in order: a `gd` shader-code material, the built-in point shader, or a
	/// StandardMaterial3D. The returned `MatInfo` is what `UpdateMaterials` later uses to route
	/// animated values.
	/// </summary>
	private static (Material mat, MatInfo info) BuildMat(JsonElement m, Texture2D?[] texs)
	{
		var info = new MatInfo { T = m.GetProperty("t").GetString()! };
		var tr = Bo(m, "tr");
		// `bl` 2 selects additive blending in both the point and standard branches; other values
		// leave normal blending.
		var bl = In(m, "bl", 1);
		var side = In(m, "side", 0);
		// `op` defaults to 1. Standard and point materials use it only when `tr` is set, but
		// injected shaders always receive it.
		float Opacity() => Fl(m, "op", 1f);
		var vc = Bo(m, "vc");

		Texture2D? Tex(string key)
		{
			var id = In(m, key, -1);
			return id >= 0 && id < texs.Length ? texs[id] : null;
		}

		// Injection branch first: a procedural body's std-equivalent inputs inject as
		// base_*, its own uniforms through the umap names.
		if (m.TryGetProperty("gd", out var inj))
		{
			var sm = new ShaderMaterial { Shader = ShaderOf(QuadPoints(inj.GetString()!)) };
			if (m.TryGetProperty("umap", out var um))
			{
				foreach (var kv in um.EnumerateObject())
				{
					info.UMap[kv.Name] = kv.Value.GetString()!;
				}
			}

			// `injU`, when present, replaces `u` as the uniform source; only names with a `umap`
			// entry are set, and Nil values are skipped.
			var u = m.TryGetProperty("injU", out var iu) ? iu : m.GetProperty("u");
			foreach (var kv in u.EnumerateObject())
			{
				if (info.UMap.TryGetValue(kv.Name, out var pn) && UVal(kv.Value, texs) is { VariantType: not Variant.Type.Nil } v)
				{
					sm.SetShaderParameter(pn, v);
				}
			}

			// Only a standard material gets the base_* inputs and the `Injected` flag. These
			// values stay linear, while the standard branch converts its colors to sRGB through
			// `Col`.
			if (info.T == "std")
			{
				info.Injected = true;
				sm.SetShaderParameter("base_color", new Vector3(Arr(m.GetProperty("c"))[0], Arr(m.GetProperty("c"))[1], Arr(m.GetProperty("c"))[2]));
				sm.SetShaderParameter("base_opacity", Opacity());
				sm.SetShaderParameter("base_rough", Fl(m, "rough", 0.5f));
				sm.SetShaderParameter("base_metal", Fl(m, "metal"));
				var baseEm = Arr(m.GetProperty("em"));
				sm.SetShaderParameter("base_emissive", new Vector3(baseEm[0], baseEm[1], baseEm[2]));
				sm.SetShaderParameter("base_ei", Fl(m, "ei", 1f));
				if (Tex("map") is { } baseMap)
				{
					sm.SetShaderParameter("base_map", baseMap);
					sm.SetShaderParameter("has_map", true);
				}
			}

			return (sm, info);
		}

		if (info.T == "points")
		{
			// Additive only for `bl` 2; the text goes into the render_mode list ahead of
			// depth_draw_never.
			var blend = bl == 2 ? "blend_add, " : "";
			var sm = new ShaderMaterial { Shader = ShaderOf(QuadPoints(PointsCode.Replace("{BLEND}", blend))) };
			var c = Arr(m.GetProperty("c"));
			sm.SetShaderParameter("color", new Vector3(c[0], c[1], c[2]));
			// Without `tr` the points are fully opaque, whatever `op` says.
			sm.SetShaderParameter("opacity", tr ? Opacity() : 1f);
			sm.SetShaderParameter("size", Fl(m, "size", 1f));
			sm.SetShaderParameter("att", Bo(m, "att", true));
			sm.SetShaderParameter("vc", vc);
			if (Tex("map") is { } pt)
			{
				sm.SetShaderParameter("map", pt);
				sm.SetShaderParameter("has_map", true);
			}

			return (sm, info);
		}

		var std = new StandardMaterial3D();
		var col = Col(Arr(m.GetProperty("c")));
		col.A = tr ? Opacity() : 1f;
		std.AlbedoColor = col;
		// `side` 2 draws both faces, 1 draws only back faces, and anything else draws front faces.
		std.CullMode = side == 2 ? BaseMaterial3D.CullModeEnum.Disabled : side == 1 ? BaseMaterial3D.CullModeEnum.Front : BaseMaterial3D.CullModeEnum.Back;
		std.VertexColorUseAsAlbedo = vc;
		if (tr || bl == 2)
		{
			std.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
		}

		if (bl == 2)
		{
			std.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
			std.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
		}

		// Depth writing is turned off only for opaque materials; transparent ones keep the default
		// mode.
		if (!Bo(m, "dw", true) && !tr)
		{
			std.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
		}

		if (!Bo(m, "dt", true))
		{
			std.NoDepthTest = true;
		}

		if (Tex("map") is { } tex)
		{
			std.AlbedoTexture = tex;
			std.TextureRepeat = true;
		}

		// Basic materials are unshaded and return before roughness, emission, clearcoat and
		// `trans` are read.
		if (info.T == "basic")
		{
			std.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
			std.DisableFog = false;

			return (std, info);
		}

		std.Roughness = Fl(m, "rough", 0.5f);
		std.Metallic = Fl(m, "metal");
		var em = Arr(m.GetProperty("em"));
		var ei = Fl(m, "ei", 1f);
		var hasEmap = Tex("emap") != null;

		// Emission is on when the color sum is positive or an emission texture exists. For
		// example, em (0,0,0) with an `emap` becomes white × texture, so the texture isn't
		// multiplied by black.
		if ((em[0] + em[1] + em[2] > 0f) || hasEmap)
		{
			std.EmissionEnabled = true;
			std.Emission = Col(em);
			std.EmissionEnergyMultiplier = ei;
			if (Tex("emap") is { } et)
			{
				std.EmissionTexture = et;
				if (em[0] + em[1] + em[2] <= 0f)
				{
					std.Emission = Colors.White;
				}

				std.EmissionOperator = BaseMaterial3D.EmissionOperatorEnum.Multiply;
			}
		}

		// Clearcoat is set only for a positive `cc`; its roughness defaults to 0.
		if (Fl(m, "cc") > 0f)
		{
			std.ClearcoatEnabled = true;
			std.Clearcoat = Fl(m, "cc");
			std.ClearcoatRoughness = Fl(m, "ccr");
		}

		// `trans` caps alpha at 1 - 0.55 × trans and forces alpha transparency; e.g. trans 1
		// allows at most 0.45 and trans 0.5 at most 0.725.
		var trans = Fl(m, "trans");
		if (trans > 0f)
		{
			std.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
			std.AlbedoColor = new Color(std.AlbedoColor, Math.Min(std.AlbedoColor.A, 1f - (trans * 0.55f)));
		}

		return (std, info);
	}

	#region Building

	/// <summary>
	/// Built once per geometry and shared. The `kind` of the first call fixes the mesh, and later
	/// calls get the cached one whatever kind they pass. Out-of-range indices, including -1, give
	/// null.
	/// </summary>
	internal Mesh? MeshOf(int gi, string kind) => gi < 0 || gi >= Geoms.Length
		? null
		: Meshes[gi] ??= BuildMesh(Geoms[gi], kind);

	// positions = an optional per-instance copy of the vertex positions; normals/uvs/colors/
	// slots/indices stay baked.
	internal static ArrayMesh BuildMesh(JsonElement g, string kind, float[]? positions = null)
	{
		// `a` holds the vertex attributes, each with a base64 `d` array; `count` is the vertex
		// count and `i` an optional index list.
		var A = g.GetProperty("a");
		var count = In(g, "count", 0);
		var has = g.TryGetProperty("i", out var H);
		var ibase = has ? U32(H.GetString()!) : null;
		var isP = kind == "p";

		// Points expand into one quad (four vertices) per point; `QuadPoints` turns the
		// shader's POINT_SIZE into a per-corner offset from the quad UVs.
		int[]? src = null;
		if (isP)
		{
			// Each point index is repeated four times, once per quad corner; e.g. indices [7, 9]
			// give [7,7,7,7,9,9,9,9].
			var idx = ibase ?? Enumerable.Range(0, count).ToArray();
			src = new int[idx.Length * 4];
			for (var v = 0; v < src.Length; v++)
			{
				src[v] = idx[v >> 2];
			}
		}

		// Maps an output vertex to its source vertex: through `src` for points, identity
		// otherwise.
		int S(int o) => src != null ? src[o] : o;
		// Output vertex count is four per point for points and `count` for everything else.
		var n = src?.Length ?? count;
		var arrays = new Godot.Collections.Array(); arrays.Resize((int)Mesh.ArrayType.Max);
		// A passed `positions` array replaces the baked one, so it must hold three floats per
		// source vertex.
		var pd = positions ?? F32(A.GetProperty("position").GetProperty("d").GetString()!);
		var verts = new Vector3[n];

		for (var i = 0; i < n; ++i)
		{
			var s = S(i); verts[i] = new(pd[(s * 3)], pd[(s * 3) + 1], pd[(s * 3) + 2]);
		}

		arrays[(int)Mesh.ArrayType.Vertex] = verts;

		var tri = kind is "m" or "i";

		if (tri && A.TryGetProperty("normal", out var nm))
		{
			var nd = F32(nm.GetProperty("d").GetString()!);
			// Normals are not remapped through `S` and apply only to the kinds `m` and `i`. A
			// near-zero normal becomes Vector3.Up so normalizing never divides by zero.
			var norm = new Vector3[count];

			for (var i = 0; i < count; ++i) { var v = new Vector3(nd[(i * 3)], nd[(i * 3) + 1], nd[(i * 3) + 2]); norm[i] = v.LengthSquared() > 1e-12f ? v.Normalized() : Vector3.Up; }

			arrays[(int)Mesh.ArrayType.Normal] = norm;
		}
		// Quads = natural quad UVs; all other geometry: plain transferred UV0.
		if (isP)
		{
			var uv = new Vector2[n];

			for (var i = 0; i < n; ++i)
			{
				// Corner order (0,0),(1,0),(1,1),(0,1) must match the index pattern below and the
				// UV use in `QuadPoints`.
				uv[i] = (i & 3) switch { 0 => new(0, 0), 1 => new(1, 0), 2 => new(1, 1), _ => new(0, 1) };
			}

			arrays[(int)Mesh.ArrayType.TexUV] = uv;
		}
		else if (A.TryGetProperty("uv", out var uvEl))
		{
			var uvd = F32(uvEl.GetProperty("d").GetString()!);
			var uv = new Vector2[count];

			for (var i = 0; i < count; ++i) { uv[i] = new(uvd[(i * 2)], uvd[(i * 2) + 1]); }

			arrays[(int)Mesh.ArrayType.TexUV] = uv;
		}

		if (A.TryGetProperty("color", out var cEl))
		{
			var cd = F32(cEl.GetProperty("d").GetString()!);
			// Colors carry three or four components per vertex; with three, alpha is 1.
			var n2 = In(cEl, "n", 3);
			var cols = new Color[n];

			for (var i = 0; i < n; ++i) { var s = S(i); cols[i] = new(cd[(s * n2)], cd[(s * n2) + 1], cd[(s * n2) + 2], n2 > 3 ? cd[(s * n2) + 3] : 1f); }

			arrays[(int)Mesh.ArrayType.Color] = cols;
		}

		// Point meshes are flagged for dynamic update; other meshes start with no extra flags.
		var fmt = isP ? Mesh.ArrayFormat.FlagUseDynamicUpdate : 0;

		// Extra vertex attributes as CUSTOM0..3 (RGBA float).
		if (g.TryGetProperty("slots", out var se))
		{
			foreach (var slot in se.EnumerateObject())
			{
				var i = (int)slot.Value.GetDouble();
				// Slots beyond CUSTOM3, and slots naming a missing attribute, are skipped.
				if (i > 3 || !A.TryGetProperty(slot.Name, out var xe))
				{
					continue;
				}

				var ns = In(xe, "n", 1); // raw; no import-time normalization
				var xd = F32(xe.GetProperty("d").GetString()!);
				var cst = new float[n * 4];

				for (var k = 0; k < n; ++k)
				{
					var s = S(k);
					// Each attribute is padded to four floats with zeros; e.g. a 2-component value
					// (a, b) becomes (a, b, 0, 0).
					for (var c = 0; c < 4; ++c) { cst[(k * 4) + c] = c < ns ? xd[(s * ns) + c] : 0f; }
				}

				arrays[(int)Mesh.ArrayType.Custom0 + i] = cst;
				// Marks slot i as RGBA float in the surface format. Each custom slot has its own
				// bit field above the custom base, so several slots can be set together.
				fmt |= (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << ((int)Mesh.ArrayFormat.FormatCustomBase + (i * (int)Mesh.ArrayFormat.FormatCustomBits)));
			}
		}

		// Draw range [start, length] over the triangle indices; a negative length runs to the end.
		var drStart = 0;
		var drLen = -1;
		if (g.TryGetProperty("dr", out var dr))
		{
			var dv = Arr(dr);
			drStart = (int)dv[0];
			drLen = (int)dv[1];
		}

		if (isP)
		{
			// Two triangles per quad.
			var qi = new int[n / 4 * 6];
			for (int v = 0, k = 0; v < n; v += 4, k += 6)
			{
				// For a quad with corners 0..3, triangles (0,2,1) and (0,3,2) cover the square.
				qi[k] = v; qi[k + 1] = v + 2; qi[k + 2] = v + 1;
				qi[k + 3] = v; qi[k + 4] = v + 3; qi[k + 5] = v + 2;
			}

			arrays[(int)Mesh.ArrayType.Index] = qi;
		}
		else if (tri)
		{
			// Triangles with their winding flipped for Godot.
			var total = ibase?.Length ?? count;
			// Example: 30 indices with dr [6, 10] give end 16 and (16 - 6) / 3 × 3 = 9 indices,
			// i.e. three triangles starting at index 6; a partial triangle is dropped.
			var end = drLen >= 0 ? Math.Min(total, drStart + drLen) : total;
			var ti = new int[Math.Max(0, (end - drStart) / 3 * 3)];
			for (var k = 0; k + 2 < ti.Length; k += 3)
			{
				var s = drStart + k;
				// The second and third corners are swapped, which reverses each triangle's
				// winding.
				ti[k] = ibase != null ? ibase[s] : s;
				ti[k + 1] = ibase != null ? ibase[s + 2] : s + 2;
				ti[k + 2] = ibase != null ? ibase[s + 1] : s + 1;
			}

			arrays[(int)Mesh.ArrayType.Index] = ti;
		}
		else if (ibase != null)
		{
			// Lines and line strips use the stored indices unchanged; without any, they draw the
			// vertices in order.
			arrays[(int)Mesh.ArrayType.Index] = ibase;
		}

		// Points are drawn as triangles because they were expanded into quads above.
		var type = kind switch { "ls" => Mesh.PrimitiveType.Lines, "l" => Mesh.PrimitiveType.LineStrip, _ => Mesh.PrimitiveType.Triangles };

		var mesh = new ArrayMesh();

		// An empty geometry returns a mesh with no surface instead of calling AddSurfaceFromArrays
		// with nothing.
		if (n > 0)
		{
			mesh.AddSurfaceFromArrays(type, arrays, null, null, fmt);
		}

		// Points that all share one position give a flat bounds box. The fixed box keeps such a
		// mesh from being culled, since its quads are offset only in the shader.
		if (isP && n > 0 && !mesh.GetAabb().HasVolume())
		{
			mesh.CustomAabb = new(new Vector3(-1.5f, -0.5f, -1.5f), new Vector3(3f, 3.5f, 3f));
		}

		return mesh;
	}

	#endregion

	#region Runtime

	///<summary>Fresh, independent instance with a `LivingPlayer` child driving it. `subtree`
	/// names the node whose hierarchy becomes the root (placed at the origin); an unknown
	/// name yields an empty node. `timeOffset` forwards to the player.</summary>
	public Node3D Instantiate(string? subtree = null, float timeOffset = 0f)
	{
		// Without a subtree the whole hierarchy from node 0 is built, and node 0 keeps its stored
		// position.
		var root = 0;
		if (subtree != null)
		{
			root = Array.FindIndex(Nodes, n => n.Name == subtree);
			if (root < 0)
			{
				// An unknown name returns a bare node with no player.
				return new Node3D();
			}
		}

		var player = new LivingPlayer(this, timeOffset);
		var inst = Build(root, player, subtree != null);
		// The player is added after the tree is built, so every node is registered before `Init`
		// runs.
		inst.AddChild(player);
		player.Init();
		return inst;
	}

	private Node3D Build(int i, LivingPlayer player, bool asPieceRoot)
	{
		var nd = Nodes[i];
		// An out-of-range material index leaves the node without a material override.
		var mat = nd.Mat >= 0 && nd.Mat < Mats.Length ? Mats[nd.Mat] : null;
		// `MatInfos` is indexed only after `mat` is known to be a ShaderMaterial, which means
		// `nd.Mat` is in range there.
		var isShader = mat is ShaderMaterial;
		// Raw shader code and unshaded materials cast no shadows.
		var unshaded = (isShader && !MatInfos[nd.Mat].Injected)
			|| mat is StandardMaterial3D { ShadingMode: BaseMaterial3D.ShadingModeEnum.Unshaded };
		Node3D node;

		switch (nd.Kind)
		{
			case "m":
			case "ls":
			case "l":
				// Shader materials get a wider cull margin than standard ones; only triangle
				// meshes (`m`) marked `Cast` cast shadows.
				node = new MeshInstance3D
				{
					Mesh = MeshOf(nd.Geom, nd.Kind),
					MaterialOverride = mat,
					ExtraCullMargin = isShader ? 4f : 0.5f,
					CastShadow = nd.Cast && !unshaded && nd.Kind == "m" ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off
				};
				break;
			case "p":
				// A node with a `pts` track gets its own (unshared) mesh.
				var pmesh = TracksByNode[i].Any(t => t.K == "pts") ? BuildMesh(Geoms[nd.Geom], "p") : MeshOf(nd.Geom, "p");
				node = new MeshInstance3D
				{
					Mesh = pmesh,
					MaterialOverride = mat,
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
					ExtraCullMargin = 6f
				};
				break;
			case "i":
				// The instanced mesh is built as triangles (`m`) and cached under its geometry
				// index like any other mesh.
				var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = nd.Ic != null, Mesh = MeshOf(nd.Geom, "m") };
				mm.InstanceCount = nd.Count;
				if (nd.Im != null)
				{
					// Filled from frame offset 0 of `Im`; without `Im` the instances keep the
					// MultiMesh defaults.
					mm.Buffer = InstBuffer(nd.Im, 0, nd.Count, nd.Ic);
				}

				var imat = mat;
				if (nd.Ic != null && imat is StandardMaterial3D istd)
				{
					// Duplicated so that turning on vertex-color albedo for instance colors
					// doesn't change the cached material other nodes share.
					var dup = (StandardMaterial3D)istd.Duplicate();
					dup.VertexColorUseAsAlbedo = true;
					imat = dup;
				}

				node = new MultiMeshInstance3D
				{
					Multimesh = mm,
					MaterialOverride = imat,
					ExtraCullMargin = 2f,
					CastShadow = nd.Cast && !unshaded ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off
				};
				break;
			case "o":
				node = new OmniLight3D
				{
					LightColor = nd.LightColor,
					LightEnergy = nd.LightI * 1.6f,
					OmniRange = nd.LightD > 0f ? nd.LightD : 30f,
					OmniAttenuation = 1.2f,
					ShadowEnabled = false
				};
				break;
			default:
				node = new Node3D();
				break;
		}

		// Godot node names can't contain '/' or ':', so both become '_'; unnamed nodes get n plus
		// their index, e.g. n5.
		node.Name = string.IsNullOrEmpty(nd.Name) ? $"n{i}" : nd.Name.Replace("/", "_").Replace(":", "_");
		// Only the subtree root moves to the origin; its rotation and scale, and all descendants,
		// keep their stored values.
		node.Position = asPieceRoot ? Vector3.Zero : nd.P;
		node.Quaternion = nd.Q;
		node.Scale = nd.S;
		node.Visible = nd.Vis;
		// Each node is registered before its children, so the player sees parents ahead of their
		// descendants.
		player.Register(i, node, asPieceRoot);

		foreach (var c in nd.Children)
		{
			node.AddChild(Build(c, player, false));
		}

		return node;
	}

	// MultiMesh buffer from column-major 4x4 instance matrices: 3x4 rows per instance,
	// plus an RGBA color when `ic` is given. `into` is reused when its size fits.
	internal static float[] InstBuffer(float[] im, int frameOffset, int count, float[]? ic, float[]? into = null)
	{
		// An instance takes 12 floats for its transform, or 16 when a color follows it.
		var stride = ic == null ? 12 : 16;
		// `into` is reused only when its length is exactly count × stride; otherwise a new array
		// is allocated.
		var buf = into != null && into.Length == count * stride ? into : new float[count * stride];

		for (var k = 0; k < count; ++k)
		{
			// Each instance matrix takes 16 floats, starting at `frameOffset`.
			var s = frameOffset + (k * 16);
			var o = k * stride;

			for (var r = 0; r < 3; ++r)
			{
				// Column-major element (r, c) sits at r + 4c and is written to row r, column c, so
				// each 4-float row holds three basis entries followed by one translation
				// component.
				for (var c = 0; c < 4; ++c) { buf[o + (r * 4) + c] = im[s + r + (c * 4)]; }
			}

			if (ic != null)
			{
				// Instance colors are RGB triples; alpha is always 1.
				buf[o + 12] = ic[k * 3];
				buf[o + 13] = ic[(k * 3) + 1];
				buf[o + 14] = ic[(k * 3) + 2];
				buf[o + 15] = 1f;
			}
		}

		return buf;
	}

	// Advances the shared (cached) materials' animated parameters to time `t`, at most once
	// per process frame.
	internal void UpdateMaterials(float t)
	{
		// Every instance of this package shares these materials, so only the first call in a
		// process frame applies its time `t`; later calls from other instances in the same frame
		// return here.
		var frame = Godot.Engine.GetProcessFrames();
		if (frame == _matFrame || MatTracks.Count == 0)
		{
			return;
		}

		_matFrame = frame;
		Sample(t, out var f0, out var f1, out var w);

		foreach (var tr in MatTracks)
		{
			var mat = Mats[tr.Mat];
			var info = MatInfos[tr.Mat];
			var n = tr.N;
			// Linear blend between frames f0 and f1; e.g. w 0.25 gives 0.75 × frame f0 + 0.25 ×
			// frame f1 for component x.
			float V(int x) => (tr.D[(f0 * n) + x] * (1f - w)) + (tr.D[(f1 * n) + x] * w);

			// `u:name` tracks go to the shader parameter mapped for `name`. One to three
			// components give a float or a vector of that size, and anything else gives a Vector4.
			if (tr.Key.StartsWith("u:"))
			{
				if (mat is ShaderMaterial um && info.UMap.TryGetValue(tr.Key[2..], out var pn))
				{
					um.SetShaderParameter(pn, n switch
					{
						1 => V(0),
						2 => new Vector2(V(0), V(1)),
						3 => new Vector3(V(0), V(1), V(2)),
						_ => new Vector4(V(0), V(1), V(2), V(3))
					});
				}

				continue;
			}

			switch (tr.Key)
			{
				case "c":
					if (mat is StandardMaterial3D cStd)
					{
						// Standard albedo is converted to sRGB and keeps its current alpha, so a
						// color track never overwrites opacity.
						var c = new Color(V(0), V(1), V(2)).LinearToSrgb();
						c.A = cStd.AlbedoColor.A;
						cStd.AlbedoColor = c;
					}
					else if (mat is ShaderMaterial cInj && info.Injected)
					{
						cInj.SetShaderParameter("base_color", new Vector3(V(0), V(1), V(2)));
					}
					else if (mat is ShaderMaterial cPts && info.T == "points")
					{
						cPts.SetShaderParameter("color", new Vector3(V(0), V(1), V(2)));
					}

					break;
				case "em":
					if (mat is StandardMaterial3D emStd)
					{
						// An emission track turns emission on even when the material was built
						// without it.
						emStd.EmissionEnabled = true;
						emStd.Emission = new Color(V(0), V(1), V(2)).LinearToSrgb();
					}
					else if (mat is ShaderMaterial emInj && info.Injected)
					{
						emInj.SetShaderParameter("base_emissive", new Vector3(V(0), V(1), V(2)));
					}

					break;
				case "ei":
					if (mat is StandardMaterial3D eiStd)
					{
						eiStd.EmissionEnergyMultiplier = V(0);
					}
					else if (mat is ShaderMaterial eiInj && info.Injected)
					{
						eiInj.SetShaderParameter("base_ei", V(0));
					}

					break;
				case "op":
					// Opacity reaches a standard material only when it already uses transparency.
					// Shader materials take it as base_opacity when injected and as opacity
					// otherwise.
					if (mat is StandardMaterial3D opStd && opStd.Transparency != BaseMaterial3D.TransparencyEnum.Disabled)
					{
						var c = opStd.AlbedoColor;
						c.A = V(0);
						opStd.AlbedoColor = c;
					}
					else if (mat is ShaderMaterial opSm)
					{
						opSm.SetShaderParameter(info.Injected ? "base_opacity" : "opacity", V(0));
					}

					break;
			}
		}
	}

	// Looping frame pair and blend weight at time `t`.
	internal void Sample(float t, out int f0, out int f1, out float w)
	{
		// Wraps time into [0, Loop); e.g. with Loop 24, t = -1 gives -1 % 24 = -1, then 23.
		var lt = t % Loop;
		if (lt < 0f)
		{
			lt += Loop;
		}

		var f = lt * Fps;
		// Example: Fps 15 and lt 23 give f 345; with 360 frames that is f0 = 345, f1 = 346, w = 0.
		// The last frame blends back into frame 0.
		f0 = (int)f % Frames;
		f1 = (f0 + 1) % Frames;
		w = f - (int)f;
	}

	#endregion
}
