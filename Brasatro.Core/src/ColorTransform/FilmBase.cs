using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// One film base density for every frame of a strip, and where it came from.
/// </summary>
public readonly record struct FilmBase(Density Density, FilmBaseProvenance Provenance, RebateEdge? Edge = null)
{
	/// <summary>
	/// The base's residual chroma excess over its luma, signed per channel.
	///
	/// Computed, not stored: the cast's only identity is the density it is
	/// derived from.
	/// </summary>
	public FilmBaseCast Cast
	{
		get
		{
			double luma = Density.Luma;
			// Each component is that channel's density minus Luma. A positive value means the
			// channel is denser than the base's luma.
			return new FilmBaseCast(Density.R - luma, Density.G - luma, Density.B - luma);
		}
	}
}
