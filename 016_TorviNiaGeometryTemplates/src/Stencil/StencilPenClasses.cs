namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>Names and ranks for each <see cref="StencilPenClass" />.</summary>
public static class StencilPenClasses {
	/// <summary>A stable, file-safe name for a <see cref="StencilPenClass" />.</summary>
	/// <param name="c">The class.</param>
	public static string Key(this StencilPenClass c)
		=> c switch {
			StencilPenClass.Separated => "sep",
			StencilPenClass.Touch => "touch",
			StencilPenClass.PossibleTouch => "possTouch",
			StencilPenClass.Unconfirmed => "unconf",
			StencilPenClass.Penetrating => "pen",
			StencilPenClass.Unknown => "unk",
			StencilPenClass.Above => "above",
			_ => "off",
		};

	/// <summary>How severe a class is.</summary>
	/// <param name="c">The class.</param>
	/// <remarks>
	/// <para>
	/// <see cref="StencilPenClass.Penetrating" /> &gt; <see cref="StencilPenClass.Unconfirmed" /> &gt; <see cref="StencilPenClass.Unknown" /> &gt; <see cref="StencilPenClass.PossibleTouch" /> &gt; <see cref="StencilPenClass.Touch" /> &gt; otherwise — a sort order for combining two classes.
	/// </para>
	/// </remarks>
	public static int Rank(this StencilPenClass c)
		=> c switch {
			StencilPenClass.Penetrating => 5,
			StencilPenClass.Unconfirmed => 4,
			StencilPenClass.Unknown => 3,
			StencilPenClass.PossibleTouch => 2,
			StencilPenClass.Touch => 1,
			_ => 0,
		};

	/// <summary>The worse of two.</summary>
	/// <param name="a">One class.</param>
	/// <param name="b">Another class.</param>
	public static StencilPenClass Worse(this StencilPenClass a, StencilPenClass b) => Rank(b) > Rank(a) ? b : a;
}
