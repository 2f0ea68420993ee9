/*
 * Models surface weather observations: Wind keeps speeds in knots and derives metric speeds from
 * them, and resolves itself into WindComponents against a runway heading; Visibility keeps meters
 * but prefers a reported statute-mile value for miles and text, and both format culture-invariant
 * strings.
 */
using System;

namespace FlightKit;

/// <summary>Surface wind measurement normalized to knots.</summary>
public sealed record Wind {
	public int? Direction { get; init; }
	public bool IsVariable { get; init; }
	public double SpeedKnots { get; init; }
	public double? GustKnots { get; init; }
	public int? VariableFrom { get; init; }
	public int? VariableTo { get; init; }
	public string ReportedUnit { get; init; } = "KT";

	/// <summary>
	/// A missing gust counts as zero, so calm needs both sustained and gust speed at zero.
	/// </summary>
	public bool IsCalm => SpeedKnots == 0d && (GustKnots ?? 0d) == 0d;
	public double SpeedKmh => SpeedKnots * Geo.KmPerNauticalMile;
	public double SpeedMetersPerSecond => SpeedKnots * 0.514444d;
	public double? GustKmh => GustKnots * Geo.KmPerNauticalMile;

	/// <summary>Compute headwind and right crosswind for a runway heading.</summary>
	public WindComponents? ComponentsFor(double runwayHeading, bool useGust = false) {
		// Without a direction there is no angle to resolve against, so no components are returned.
		if (Direction == null) return null;
		double speed = useGust && GustKnots != null ? GustKnots.Value : SpeedKnots;
		// Positive crosswind comes from the right; for example, wind 270° at 10 kt on heading 240°
		// gives 30°, headwind 8.66 kt and crosswind 5 kt.
		double angle = (Direction.Value - runwayHeading) * Math.PI / 180d;
		return new WindComponents(speed * Math.Cos(angle), speed * Math.Sin(angle));
	}

	public override string ToString() {
		if (IsCalm) return "calm";
		// A null direction is shown as "variable".
		var direction = Direction == null ? "variable" : FormattableString.Invariant($"{Direction.Value:000}°");
		var text = FormattableString.Invariant($"{direction} {Math.Round(SpeedKnots)} kt");
		if (GustKnots != null) text += FormattableString.Invariant($", gusts {Math.Round(GustKnots.Value)} kt");
		if (VariableFrom != null && VariableTo != null) text += FormattableString.Invariant($", varying {VariableFrom.Value:000}°-{VariableTo.Value:000}°");
		return text;
	}
}

/// <summary>Head/tail and right-crosswind wind resolved along a runway axis.</summary>
public readonly struct WindComponents {
	public WindComponents(double headwind, double crosswind) { Headwind = headwind; Crosswind = crosswind; }
	public double Headwind { get; }
	public double Crosswind { get; }
}

/// <summary>Surface visibility normalized to meters.</summary>
public sealed record Visibility {
	public double Meters { get; init; }
	public bool OrMore { get; init; }
	public bool LessThan { get; init; }
	public double? StatuteMiles { get; init; }
	public double? MinimumMeters { get; init; }
	public string? MinimumDirection { get; init; }
	public bool NoDirectionalVariation { get; init; }

	public double Kilometers => Meters / 1000d;
	public double Miles => StatuteMiles ?? (Meters / 1609.344d);
	public override string ToString() {
		// Statute miles take precedence; metric values of 5000 m or more show in kilometers to one
		// decimal, so 9999 m prints "10 km".
		var amount = StatuteMiles != null ? FormattableString.Invariant($"{StatuteMiles.Value:0.##} SM") :
			Meters >= 5000 ? FormattableString.Invariant($"{Meters / 1000d:0.#} km") : FormattableString.Invariant($"{Meters:#,0} m");
		return (LessThan ? "less than " : "") + amount + (OrMore ? " or more" : "");
	}
}
