namespace FlightKit;

/// <summary>A compensation question on one flight.</summary>
public sealed class CompensationRequest
{
	public Airport? From { get; set; }
	public Airport? To { get; set; }
	public CarrierRegion Carrier { get; set; }
	public DisruptionType Disruption { get; set; }

	/// <summary>How late the passenger arrived.</summary>
	public TimeSpan ArrivalDelay { get; set; }

	/// <summary>Days of notice given before the scheduled departure.</summary>
	public int NoticeDays { get; set; }

	public bool Rerouted { get; set; }

	/// <summary>Time by which the alternative departs earlier than the originally planned flight.</summary>
	public TimeSpan RerouteDepartedEarlier { get; set; }

	/// <summary>Time by which the alternative arrives later than the originally planned flight.</summary>
	public TimeSpan RerouteArrivedLater { get; set; }

	public bool ExtraordinaryCircumstances { get; set; }

	/// <summary>Voluntarily surrendered a confirmed reservation.</summary>
	public bool Volunteered { get; set; }
}

/// <summary>Data of a compensation decision, ready to present to the passenger.</summary>
public sealed class CompensationResult
{
	/// <summary>
	/// Starts as an empty list, never null.
	/// </summary>
	public IReadOnlyList<CompensationReason> Reasons { get; internal set; } = [];

	/// <summary>
	/// Internal, so only the deciding code in this assembly creates results and fixes the regime.
	/// </summary>
	internal CompensationResult(CompensationRegime regime) => Regime = regime;

	public CompensationRegime Regime { get; }

	/// <summary>The regulation applied to the question.</summary>
	public bool Applies { get; internal set; }

	/// <summary>The applicable rules grant compensation.</summary>
	public bool Eligible { get; internal set; }

	/// <summary>The amount to be paid.</summary>
	public decimal Amount { get; internal set; }

	/// <summary>The policy band amount before any halving.</summary>
	public decimal BandAmount { get; internal set; }

	/// <summary>The amount may be halved.</summary>
	public bool MayBeHalved { get; internal set; }

	/// <summary>
	/// UK261 amounts are in pounds; every other regime is in euros.
	/// </summary>
	public string Currency => Regime == CompensationRegime.UK261 ? "GBP" : "EUR";

	/// <summary>The compensation band.</summary>
	public int Band { get; internal set; }
}
