/*
 * Two profile records: the draft holds name, domain, base profile, compatible printer and
 * overrides, and the stored form adds an Id and an UpdatedAt timestamp.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record OrcaUserProfileConfigurationDraft(
    string Name,
    OrcaSettingDomain Domain,
    string BaseProfile,
    string CompatiblePrinter,
    IReadOnlyDictionary<string, string> Overrides);

public sealed record OrcaUserProfileConfiguration(
    Guid Id,
    string Name,
    OrcaSettingDomain Domain,
    string BaseProfile,
    string CompatiblePrinter,
    IReadOnlyDictionary<string, string> Overrides,
    DateTimeOffset UpdatedAt);
