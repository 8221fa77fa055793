/*
 * Hands out project names of the form model-yyyyMMdd-NNN, numbered per local calendar day, and
 * persists the last issued "date:sequence" pair in the state store so numbering continues across
 * calls and instances that share the store. Each allocation reads the stored state, continues it
 * if its date matches today and otherwise restarts at 1, then writes the new pair before returning
 * the name.
 */
using System.Globalization;

namespace TorviNia.Core.Services;

public sealed class DefaultProjectNameGenerator
{
    private readonly IDefaultProjectNameStateStore _stateStore;
    private readonly TimeProvider _timeProvider;
    private readonly object _syncRoot = new();

    public DefaultProjectNameGenerator(
        IDefaultProjectNameStateStore stateStore,
        TimeProvider timeProvider)
    {
        _stateStore = stateStore
            ?? throw new ArgumentNullException(nameof(stateStore));
        _timeProvider = timeProvider
            ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    public string AllocateNextName()
    {
        // The lock makes read, increment and write one step for callers of this instance; without
        // it two threads could read the same sequence and return duplicate names.
        lock (_syncRoot)
        {
            var date = _timeProvider.GetLocalNow().ToString(
                "yyyyMMdd",
                CultureInfo.InvariantCulture);
            // If the stored state carries today's date with sequence 7, this gives 8 and the name
            // ends in -008. D3 only sets a minimum width, so 1000 prints as -1000.
            var sequence = ReadSequenceForDate(date) + 1;
            // The state is written before the name is returned, so if the write throws, no name is
            // handed out.
            _stateStore.WriteState(
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{date}:{sequence}"));

            return string.Create(
                CultureInfo.InvariantCulture,
                $"model-{date}-{sequence:D3}");
        }
    }

    /// <summary>
    /// Returns 0 for empty, malformed or other-day state, so the caller restarts at 1.
    /// NumberStyles.None rejects signs and whitespace. Excluding int.MaxValue keeps the caller's +1
    /// from overflowing. Splitting into at most two parts means "d:1:2" leaves "1:2" in the second
    /// part, and that fails to parse.
    /// </summary>
    private int ReadSequenceForDate(string date)
    {
        var state = _stateStore.ReadState();
        if (string.IsNullOrWhiteSpace(state))
            return 0;

        var parts = state.Split(':', 2);
        if (parts.Length != 2
            || !string.Equals(parts[0], date, StringComparison.Ordinal)
            || !int.TryParse(
                parts[1],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var sequence)
            || sequence < 0
            || sequence == int.MaxValue)
        {
            return 0;
        }

        return sequence;
    }
}
