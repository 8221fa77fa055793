/*
 * Validates a software feed and throws InvalidDataException on any violation, so a normal return
 * means every check passed. The component IDs must match the required set exactly, and the release
 * must not be revoked. Each version must meet the manager minimum, the per-component safety
 * minimums, and every declared compatibility range. Versions are ordered by a comparer that
 * tokenizes strings into runs of letters and runs of digits.
 */
using System.Text.RegularExpressions;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

public sealed partial class ComponentCompatibilitySolver
{
    public void Validate(SoftwareFeed feed)
    {
        // ToDictionary throws on a duplicate ComponentId, so a duplicate fails before the set
        // check runs.
        Dictionary<string, SoftwareComponentRelease> components = feed
            .Components
            .ToDictionary(item => item.ComponentId, StringComparer.Ordinal);
        // The count check together with SetEquals rejects both missing IDs and extra IDs.
        if (components.Count != UpdateComponentIds.Required.Count ||
            !UpdateComponentIds.Required.SetEquals(components.Keys))
        {
            throw new InvalidDataException("Feed 必须包含且只能包含 app-core、profile-pack、slicer-orca 和 update-manager 四个组件。");
        }
        if (feed.RevokedReleaseSequences?.Contains(feed.ReleaseSequence) == true)
        {
            throw new InvalidDataException("Feed 当前发布序列已经撤销。");
        }

        // These two versions are the reference points for every component's AppVersion and
        // ManagerVersion ranges below.
        string app = components["app-core"].Version;
        string manager = components["update-manager"].Version;
        if (CompareVersions(manager, feed.MinimumManagerVersion) < 0)
        {
            throw new InvalidDataException("更新管理器低于 Feed 最低版本。");
        }
        // A minimum that names a component absent from the feed also fails, not only a version
        // that is too low.
        foreach ((string componentId, string minimumVersion) in feed.MinimumSafeVersions ?? new Dictionary<string, string>())
        {
            if (!components.TryGetValue(componentId, out SoftwareComponentRelease? component) ||
                CompareVersions(component.Version, minimumVersion) < 0)
            {
                throw new InvalidDataException("组件低于最低安全版本：" + componentId);
            }
        }
        foreach (SoftwareComponentRelease component in components.Values)
        {
            EnsureInRange(app, component.Compatibility.AppVersion, component.ComponentId, "App");
            EnsureInRange(manager, component.Compatibility.ManagerVersion, component.ComponentId, "Manager");
            // Engine ranges target other components in the same feed and are checked against that
            // component's version.
            foreach ((string target, VersionRange range) in component.Compatibility.EngineVersions ?? new Dictionary<string, VersionRange>())
            {
                if (!components.TryGetValue(target, out SoftwareComponentRelease? targetComponent))
                {
                    throw new InvalidDataException("兼容条件引用未知组件：" + target);
                }
                EnsureInRange(targetComponent.Version, range, component.ComponentId, target);
            }
        }
    }

    /// <summary>
    /// A null range, or a null bound, leaves that side open. The range is half-open: Minimum 1.2
    /// with MaximumExclusive 2.0 accepts 1.9.9 but rejects 2.0.
    /// </summary>
    private static void EnsureInRange(string version, VersionRange? range, string owner, string target)
    {
        if (range is null)
        {
            return;
        }
        if ((range.Minimum is not null && CompareVersions(version, range.Minimum) < 0) ||
            (range.MaximumExclusive is not null && CompareVersions(version, range.MaximumExclusive) >= 0))
        {
            throw new InvalidDataException("组件兼容范围不满足：" + owner + " -> " + target);
        }
    }

    /// <summary>
    /// Returns a negative, zero or positive value, like CompareTo. Separators are dropped by
    /// tokenizing, so 1.2 and 1-2 compare equal.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        string[] leftTokens = VersionTokenRegex().Matches(left).Select(match => match.Value).ToArray();
        string[] rightTokens = VersionTokenRegex().Matches(right).Select(match => match.Value).ToArray();
        if (leftTokens.Length == 0 || rightTokens.Length == 0)
        {
            throw new InvalidDataException("版本字符串不包含可比较标记。");
        }
        for (int index = 0; index < Math.Max(leftTokens.Length, rightTokens.Length); index++)
        {
            // Missing tokens count as 0, so 1.2 equals 1.2.0 and is less than 1.2.1.
            string leftToken = index < leftTokens.Length ? leftTokens[index] : "0";
            string rightToken = index < rightTokens.Length ? rightTokens[index] : "0";
            // A digit run too long to fit in a long fails to parse, and is then compared like a
            // letter token.
            bool leftNumber = long.TryParse(
                leftToken,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out long leftValue);
            bool rightNumber = long.TryParse(
                rightToken,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out long rightValue);
            // A number outranks letters, so 1.2 (padded to 1.2.0) sorts above 1.2.beta. Two letter
            // runs compare ordinally, ignoring case.
            int comparison = leftNumber && rightNumber
                ? leftValue.CompareTo(rightValue)
                : leftNumber != rightNumber
                    ? leftNumber ? 1 : -1
                    : string.Compare(leftToken, rightToken, StringComparison.OrdinalIgnoreCase);
            if (comparison != 0)
            {
                return comparison;
            }
        }
        return 0;
    }
    [GeneratedRegex("[A-Za-z]+|[0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex VersionTokenRegex();
}
