/*
 * Turns a logo image and a random ring into two per-particle target sets, then each frame places
 * every particle between them according to Form and writes its transform and colour into one
 * MultiMesh. Setup must run first: it fills the arrays, adds the MultiMeshInstance2D child and
 * sets _ready, and without it _Process does nothing. Targets are unit coordinates mapped into the
 * area rectangle every frame, and Burst adds a timed outward fling on top of the formed position.
 */
using System.Collections.Generic;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>
/// The title particle sprite: 9000 round particles that form the logo image as Form rises (each
/// particle homes to a brightness-weighted pixel of the logo), and drift as a star field otherwise.
/// On Burst they fly outward and fade. Drawn through one MultiMesh so all the motion costs one draw call.
/// </summary>
public partial class ParticleLogo : Node2D
{
	private const int N = 9000;                       // 9000 round sprite particles forming the logo
	private readonly Vector2[] _star = new Vector2[N]; // star-field home, unit coords
	private readonly Vector2[] _home = new Vector2[N]; // logo home, unit coords
	private readonly Vector2[] _vel = new Vector2[N];  // burst velocity
	private readonly Color[] _col = new Color[N];      // logo colour at home
	private readonly float[] _rnd = new float[N];      // per-particle stagger and phase
	private MultiMeshInstance2D _mm;
	private float _t;
	private float _form;      // 0 scattered star field, 1 the logo
	private float _burstT = -1f;
	private Rect2 _rect;
	private bool _ready;
	public float Fade { get; set; } = 1f;       // multiplies every particle's alpha (scene fade-in)
	private static Texture2D _dot;

	public float Form { get => _form; set => _form = Mathf.Clamp(value, 0f, 1f); }

	/// <summary>Rasterises the logo into brightness-weighted homes; call once.</summary>
	public void Setup(Texture2D logo, Rect2 area)
	{
		_rect = area;
		var img = logo.GetImage();
		if (img.IsCompressed())
		{
			img.Decompress();
		}
		// The logo is sampled on a grid 360 pixels wide, keeping its aspect ratio.
		const int w = 360;
		// A 1000x500 logo gives h = 180; the Max keeps a very wide image at least one row tall.
		int h = Mathf.Max(1, (int)(w * (float)img.GetHeight() / img.GetWidth()));
		img.Resize(w, h, Image.Interpolation.Bilinear);
		var cand = new List<(int x, int y, Color c, float lum)>();
		for (int y = 0; y < h; y++)
		{
			for (int x = 0; x < w; x++)
			{
				var c = img.GetPixel(x, y);
				float l = (c.R + c.G + c.B) / 3f;
				if (c.A > 0.35f && l > 0.14f)   // drop transparent and dark background pixels
				{
					cand.Add((x, y, c, l));
				}
			}
		}
		// With no bright, opaque pixel, Setup leaves _ready false, so no MultiMesh is made and the
		// sprite never draws.
		if (cand.Count == 0)
		{
			return;
		}
		var rng = new RandomNumberGenerator { Seed = 7 };
		for (int i = 0; i < N; i++)
		{
			// Brightness-weighted picking (best of three) with jitter inside the cell.
			var pick = cand[rng.RandiRange(0, cand.Count - 1)];
			// Keeping the brightest of three random picks favours bright pixels without excluding
			// dim ones.
			for (int k = 0; k < 2; k++)
			{
				var alt = cand[rng.RandiRange(0, cand.Count - 1)];
				if (alt.lum > pick.lum) pick = alt;
			}
			_home[i] = new Vector2((pick.x + rng.Randf() - 0.5f) / w, (pick.y + rng.Randf() - 0.5f) / h);
			// Each channel is brightened by 1.5 plus a small bias and capped at 1, so R 0.4
			// becomes 0.68.
			_col[i] = new Color(Mathf.Min(1f, pick.c.R * 1.5f + 0.08f),
				Mathf.Min(1f, pick.c.G * 1.5f + 0.06f), Mathf.Min(1f, pick.c.B * 1.5f + 0.04f));
			_rnd[i] = rng.Randf();
			float a = rng.Randf() * Mathf.Tau;
			// The radius runs from 0.35 to 1.25 and is squashed vertically by 0.75, so many stars
			// lie outside the area rectangle.
			float rad = 0.35f + rng.Randf() * 0.9f;
			_star[i] = new Vector2(0.5f + Mathf.Cos(a) * rad, 0.5f + Mathf.Sin(a) * rad * 0.75f);
		}
		var quad = new QuadMesh { Size = Vector2.One };
		var mmesh = new MultiMesh
		{
			TransformFormat = MultiMesh.TransformFormatEnum.Transform2D,
			UseColors = true,
			Mesh = quad,
			InstanceCount = N,
		};
		// One instance per particle; every index is written every frame.
		_mm = new MultiMeshInstance2D
		{
			Multimesh = mmesh,
			Texture = Dot(),
			Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
		};
		AddChild(_mm);
		// Set last, so _Process runs only once every array and the MultiMesh exist.
		_ready = true;
	}

	/// <summary>
	/// Homes stay in unit coordinates, so a new area rescales everything on the next frame.
	/// </summary>
	public void SetArea(Rect2 area) => _rect = area;

	/// <summary>Bursts the logo outward (Play) — one-shot, then fades out.</summary>
	public void Burst()
	{
		_burstT = 0f;
		var rng = new RandomNumberGenerator { Seed = 11 };
		for (int i = 0; i < N; i++)
		{
			var dir = (_home[i] - new Vector2(0.5f, 0.5f)).Normalized();
			// Outward speed is 180 to 700 pixels per second from the logo centre, plus Gaussian
			// scatter of 90 and a 60 upward bias, because negative Y is up.
			_vel[i] = dir * (180f + rng.Randf() * 520f)
				+ new Vector2(rng.Randfn(0f, 1f) * 90f, rng.Randfn(0f, 1f) * 90f - 60f);
		}
	}

	public override void _Process(double delta)
	{
		if (!_ready)
		{
			return;
		}
		float dt = (float)delta;
		_t += dt;
		var mouse = GetViewport().GetMousePosition();
		var mm = _mm.Multimesh;
		// Smoothstep easing: Form 0.25 gives 0.156 and Form 0.5 gives 0.5.
		float eased = _form * _form * (3f - 2f * _form);
		if (_burstT >= 0f)
		{
			_burstT += dt;
		}
		// Falls linearly from 1 to 0 over 1.6 seconds of burst, for example 0.5 at 0.8 s, then
		// stays at 0.
		float burstK = _burstT < 0f ? 1f : Mathf.Max(0f, 1f - _burstT / 1.6f);
		for (int i = 0; i < N; i++)
		{
			float k = _rnd[i];
			// starPos is built from _home and logoPos from _star, so the lerp below moves from the
			// star-field point at local 0 to the logo pixel at local 1.
			var starPos = _rect.Position + _home[i] * _rect.Size;
			var logoPos = _rect.Position + _star[i] * _rect.Size;
			// Staggered arrival: each particle starts moving at its own point of the Form ramp.
			float local = Mathf.Clamp((eased - k * 0.35f) / 0.65f, 0f, 1f);
			local = local * local * (3f - 2f * local);
			var pos = logoPos.Lerp(starPos, local);
			// Constant residual drift. Scattered particles visibly float; the logo has no slack to
			// move into, so glyphs stay crisp.
			float amp = (1f - local) * 26f + 1.2f;
			pos += new Vector2(Mathf.Sin(_t * 0.7f + k * 40f), Mathf.Cos(_t * 0.6f + k * 31f)) * amp;
			// Mouse ripple, scaled by how far the particle has formed; off during the burst.
			var away = pos - mouse;
			float dm = away.Length();
			if (dm < 70f && _burstT < 0f)
			{
				// Pushes up to 42 pixels away from the cursor at zero distance and 21 at 35
				// pixels; the Max avoids dividing by zero.
				pos += away / Mathf.Max(dm, 1f) * (70f - dm) * 0.6f * local;
			}
			if (_burstT >= 0f)
			{
				// Burst motion is computed directly from the current formed position rather than
				// integrated, with an extra upward lift of 30 times t squared.
				pos += _vel[i] * _burstT;
				pos.Y -= 30f * _burstT * _burstT;
			}
			float size = Mathf.Lerp(3f, 8f, k) * (1f - local) + Mathf.Lerp(4f, 8.5f, k) * local;
			// Blue or amber star tint in the field, blending to the logo colour as it forms.
			var driftH = k > 0.74f ? new Color(0.38f, 0.82f, 1f, 1f) : new Color(1f, 0.74f, 0.32f, 1f);
			var col = driftH.Lerp(_col[i], local);
			float alpha = 0.75f + 0.25f * Mathf.Sin(_t * 2.5f + k * 60f);
			col.A = alpha * Fade * burstK;
			mm.SetInstanceTransform2D(i, new Transform2D(0, new Vector2(size, size), 0, pos));
			mm.SetInstanceColor(i, col);
		}
	}

	/// <summary>
	/// Builds one 32x32 radial dot on first use, opaque white at the centre fading to transparent
	/// at the edge, and caches it in a static field shared by every instance.
	/// </summary>
	private static Texture2D Dot()
	{
		if (_dot != null) return _dot;
		var grad = new Gradient();
		grad.SetColor(0, Colors.White);
		grad.SetColor(1, new Color(1f, 1f, 1f, 0f));
		grad.AddPoint(0.35f, new Color(1f, 1f, 1f, 0.8f));
		return _dot = new GradientTexture2D
		{
			Gradient = grad,
			Fill = GradientTexture2D.FillEnum.Radial,
			FillFrom = new Vector2(0.5f, 0.5f),
			FillTo = new Vector2(1f, 0.5f),
			Width = 32,
			Height = 32,
		};
	}
}
