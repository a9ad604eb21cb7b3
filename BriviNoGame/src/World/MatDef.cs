/*
 * Holds an immutable set of surface settings as a sealed record, so two definitions with equal
 * property values compare equal and variants can be made with `with` expressions.
 */
using Godot;

namespace BriviNo.Game.World;

/// <summary>
/// Material definition: a set of surface properties for a rendered object.
/// <see cref="Color"/> defaults to white.
/// </summary>
public sealed record MatDef {
	/// <summary>
	/// Colours are kept as strings, white in hex form by default, while the optional colour and map
	/// properties stay null when unset.
	/// </summary>
	public string Color { get; init; } = "#ffffff";
	public float Metal { get; init; }
	public float Rough { get; init; } = 0.5f;
	public float Clearcoat { get; init; }
	public float ClearcoatRough { get; init; } = 0.3f;
	public float Transmission { get; init; }
	public string? Emissive { get; init; }
	public float EmissiveIntensity { get; init; }
	public string? EmissiveMap { get; init; }
	public string? Map { get; init; }
	public string? MetalMap { get; init; }
	public string? NormalMap { get; init; }
	public float NormalScale { get; init; } = 1f;
	/// <summary>
	/// Opacity starts at 1, meaning fully opaque; Of sets only colour, metal, rough and clearcoat,
	/// so this and every other property keeps its default.
	/// </summary>
	public float Opacity { get; init; } = 1f;
	public bool Flat { get; init; }
	public float Iridescence { get; init; }

	/// <summary>Defaults with just a colour.</summary>
	public static MatDef Of(string color, float metal = 0f, float rough = 0.5f, float clearcoat = 0f)
		=> new() { Color = color, Metal = metal, Rough = rough, Clearcoat = clearcoat };
}
