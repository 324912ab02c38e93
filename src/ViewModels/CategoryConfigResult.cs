using QualeNia.Core.Models;

namespace QualeNia.Core.ViewModels;

/// <summary>
/// The rule sets the category prompt hands back; each replaces the stored set whole.
/// </summary>
public sealed record CategoryConfigResult(
    Dictionary<string, AppCategory> UpdatedDomainRules,
    Dictionary<string, AppCategory> UpdatedProcessRules);
