/*
 * Declares the enumerations shared across the library: flight cabins and carrier regions,
 * compensation regimes, reasons and disruption types, QR error-correction levels, and the weather
 * report fields that WeatherText renders as text.
 */
namespace FlightKit;

public enum Cabin
{
    Unknown = 0,
    First = 1,
    Business = 2,
    PremiumEconomy = 3,
    Economy = 4,
}

public enum CarrierRegion
{
    EuropeanUnion = 0,
    UnitedKingdom = 1,
    Other = 2,
}

public enum CloudCover
{
    Few = 0,
    Scattered = 1,
    Broken = 2,
    Overcast = 3,
    VerticalVisibility = 4,
}

public enum CloudType
{
    None = 0,
    Cumulonimbus = 1,
    ToweringCumulus = 2,
}

public enum CompensationReason
{
    DepartsFromCoveredAirport = 0,
    ArrivesWithCoveredCarrier = 1,
    NotCovered = 2,
    DelayThreeHoursOrMore = 3,
    DelayUnderThreeHours = 4,
    LongHaulDelayMayBeHalved = 5,
    CancellationNotice14Days = 6,
    CancellationNotice7To13DaysRerouted = 7,
    CancellationNoticeUnder7DaysRerouted = 8,
    CancellationEligible = 9,
    DeniedBoardingEligible = 10,
    ReroutingMayBeHalved = 11,
    ExtraordinaryCircumstances = 12,
    IntraRegionCapped = 13,
    VolunteeredSeat = 14,
}

public enum CompensationRegime
{
    EU261 = 0,
    UK261 = 1,
}

public enum DisruptionType
{
    Delay = 0,
    Cancellation = 1,
    DeniedBoarding = 2,
}

/// <summary>
/// Unknown is 0, so an unset value is the default. WeatherText.Describe(Metar) omits the flight
/// category line for it and prints the other members upper-cased, for example Mvfr as MVFR.
/// </summary>
public enum FlightCategory
{
    Unknown = 0,
    Vfr = 1,
    Mvfr = 2,
    Ifr = 3,
    Lifr = 4,
}

public enum QrErrorCorrection
{
    Low = 0,
    Medium = 1,
    Quartile = 2,
    High = 3,
}

public enum ReportType
{
    Metar = 0,
    Speci = 1,
}

/// <summary>
/// None (0) means no sky-clear code. WeatherText reads this only when the cloud list is empty, and
/// anything not matched before NoCloudDetected falls to its last arm, "no cloud detected".
/// </summary>
public enum SkyClear
{
    None = 0,
    SkyClear = 1,
    Clear = 2,
    NoSignificantCloud = 3,
    NoCloudDetected = 4,
}

public enum TafChangeKind
{
    Base = 0,
    From = 1,
    Becoming = 2,
    Temporary = 3,
    Probability = 4,
}

public enum WeatherDescriptor
{
    None = 0,
    Shallow = 1,
    Partial = 2,
    Patches = 3,
    LowDrifting = 4,
    Blowing = 5,
    Showers = 6,
    Thunderstorm = 7,
    Freezing = 8,
}

/// <summary>
/// Moderate is 0, so the default intensity adds no prefix in WeatherText.Describe(WeatherGroup);
/// only Light and Heavy get one.
/// </summary>
public enum WeatherIntensity
{
    Moderate = 0,
    Light = 1,
    Heavy = 2,
}

/// <summary>
/// WeatherText.PhenomenonName reaches Duststorm through its fallback arm, so any value not matched
/// earlier also reads "duststorm".
/// </summary>
public enum WeatherPhenomenon
{
    Drizzle = 0,
    Rain = 1,
    Snow = 2,
    SnowGrains = 3,
    IceCrystals = 4,
    IcePellets = 5,
    Hail = 6,
    SmallHail = 7,
    UnknownPrecipitation = 8,
    Mist = 9,
    Fog = 10,
    Smoke = 11,
    VolcanicAsh = 12,
    Dust = 13,
    Sand = 14,
    Haze = 15,
    Spray = 16,
    DustWhirls = 17,
    Squalls = 18,
    FunnelCloud = 19,
    Sandstorm = 20,
    Duststorm = 21,
}
