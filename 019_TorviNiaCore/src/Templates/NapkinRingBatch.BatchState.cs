/*
 * Holds one text batch as an immutable record: every edit returns a new copy through with, so
 * callers must keep the value that comes back. Parsing, row edits, style, mode and manual height
 * changes go through ListChanged, which bumps ListRev and drops results, while raw text edits bump
 * RawRev. A run goes GenerateBlock, then BeginGenerate with a positive token, then a Context
 * snapshot. Progress and completion apply only while IsLive still matches that snapshot, so
 * replies made for an older list, text, style or project generation are ignored. ValidateCommit
 * rechecks the ready batch before rows are written, and RowParameters and CommitParameters build
 * each row's parameters from the shared style.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>F33 第 3 版文本批量的纯语义层。</summary>
public sealed record NapkinRingBatch(
    string Bid, long ProjectGeneration,
    IReadOnlyDictionary<string, TemplateParameterValue> Style, string StyleKey,
    string From, string Raw, string RawBase, string RawKey, long RawRev,
    IReadOnlyList<NapkinRingBatchRow> Rows, int NextRid, long ListRev,
    string Mode, string ManualHeight, int BlankCount, string Status, long Token,
    IReadOnlyDictionary<string, NapkinRingBatchRowResult> Results, double? UniformHeight,
    bool Ack, int Done, string? Focus)
{
    /// <summary>各行各自实测高度。</summary>
    public const string ModeEach = "each";
    /// <summary>一个字号落到每一行。</summary>
    public const string ModeUniform = "uni";
    /// <summary>一个明确高度落到每一行。</summary>
    public const string ModeManual = "man";
    /// <summary>用户仍在编辑。</summary>
    public const string StatusEdit = "edit";
    /// <summary>演化中的纯函数正在运行。</summary>
    public const string StatusGenerating = "gen";
    /// <summary>结果准备好，可核对和同组确认写棒。</summary>
    public const string StatusReady = "ready";
    /// <summary>手动字号默认值来自演化 spec。</summary>
    public const string DefaultManualHeight = "9";

    /// <summary>
    /// The alternation tries \r\n first, so a Windows line ending counts as one break rather than
    /// two; a lone \r or \n also splits.
    /// </summary>
    private static readonly Regex LineBreak = new("\\r\\n|\\r|\\n", RegexOptions.CultureInvariant);
    /// <summary>
    /// Shared empty map used whenever results are cleared; its ordinal keys match row ids.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, NapkinRingBatchRowResult> NoResults =
        new Dictionary<string, NapkinRingBatchRowResult>(StringComparer.Ordinal);

    /// <summary>新 batch；非空原文会解析。</summary>
    public static NapkinRingBatch Create(string bid, long projectGeneration,
        IReadOnlyDictionary<string, TemplateParameterValue> style, string from, string? raw = null)
    {
        ArgumentNullException.ThrowIfNull(bid);
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(from);
        // The style is normalized through Apply with the copy records before its key is taken.
        var normalized = NapkinRingParameterResolver.Apply(style, NapkinRingParameterResolver.RecordsForCopy());
        // RawBase starts empty and RawKey is the key of empty text, "[]", so a non-empty raw reads
        // as dirty until Parse sets a new base.
        var value = new NapkinRingBatch(bid, projectGeneration, normalized, StyleKeyOf(normalized), from,
            raw ?? "", "", RawKeyOf(""), 0, [], 1, 0, ModeEach, DefaultManualHeight,
            0, StatusEdit, 0, NoResults, null, false, 0, null);
        // Null or empty raw skips parsing, which leaves no rows and NextRid at 1.
        return string.IsNullOrEmpty(raw) ? value : value.Parse();
    }

    /// <summary>规范原文；行尾空行不计 dirty。</summary>
    public static string RawKeyOf(string text)
    {
        // Null text is treated as empty, and only entries that are exactly empty are dropped at
        // the end, so a trailing line of spaces still changes the key. Example: "a\r\nb\n\n"
        // splits to [a, b, "", ""] and serializes as ["a","b"], the same key as "a\nb".
        var lines = LineBreak.Split(text ?? "").ToList();
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        return JsonSerializer.Serialize(lines);
    }

    /// <summary>原文异于 base。</summary>
    public bool RawDirty => RawKeyOf(Raw) != RawKey;
    /// <summary>有行或原文。</summary>
    public bool Pending => Rows.Count > 0 || JsTrim(Raw).Length > 0;
    /// <summary>非 null 且 Pending 时返回 true。</summary>
    public static bool IsPending(NapkinRingBatch? batch) => batch is { Pending: true };
    /// <summary>复选内容序。</summary>
    public IReadOnlyList<NapkinRingBatchRow> SelectedRows => [.. Rows.Where(r => r.Selected)];
    /// <summary>文字关闭。</summary>
    public bool TextOff => NapkinRingParameterResolver.IsPlain(Style) || !NapkinRingParameterResolver.NameEnabled(Style);

    /// <summary>有限正数高度，否则 null。</summary>
    public double? ManualHeightValue
    {
        get
        {
            // The parsed value is kept only when finite and above zero; zero, negatives,
            // infinities and NaN give null, which GenerateBlock reports as "manual" in manual
            // mode.
            var value = NapkinRingParameterResolver.ParseNumber(ManualHeight);
            return double.IsFinite(value) && value > 0 ? value : null;
        }
    }

    /// <summary>生成异步结果校验再 await。</summary>
    public NapkinRingBatchContext Context => new(Bid, ProjectGeneration, Token, ListRev, RawRev, StyleKey);

    /// <summary>编辑原文；异于 base 或正在生成时作废结果。</summary>
    public NapkinRingBatch SetRaw(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Unchanged text returns the same instance without bumping RawRev, so a live run stays
        // live.
        if (value == Raw)
        {
            return this;
        }
        // RawRev rises on every real edit, and that alone makes an in-flight Context fail IsLive.
        var next = this with { Raw = value, RawRev = RawRev + 1 };
        // Results survive only when the text still has the parsed key, for example when only
        // trailing newlines were added, and nothing is generating. RevertRaw restores RawBase with
        // a RawRev bump but no invalidation, since the restored text matches RawKey again.
        return RawKeyOf(value) != RawKey || Status == StatusGenerating
            ? next.Invalidated()
            : next;
    }

    /// <summary>恢复上次解析或开窗原文。</summary>
    public NapkinRingBatch RevertRaw() => RawDirty ? this with { Raw = RawBase, RawRev = RawRev + 1 } : this;

    /// <summary>保留身份并重排行。</summary>
    public NapkinRingBatch Parse()
    {
        var lines = LineBreak.Split(Raw).ToList();
        // Unlike RawKeyOf, only one trailing empty entry is removed, so "A\n\n" gives one row and
        // one blank.
        if (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        // Ids continue from NextRid and are never reused, so each parse gives every row a new id,
        // and each new row starts selected.
        var nextRid = NextRid;
        var blanks = 0;
        var nextRows = new List<NapkinRingBatchRow>();
        for (var index = 0; index < lines.Count; index++)
        {
            // Whitespace-only lines count as blanks and produce no row.
            var trimmed = JsTrim(lines[index]);
            if (trimmed.Length == 0)
            {
                blanks++;
                continue;
            }
            nextRows.Add(new NapkinRingBatchRow("r" + nextRid.ToString(CultureInfo.InvariantCulture), index + 1, lines[index], trimmed, true));
            nextRid++;
        }
        // Raw becomes the new base and key, so RawDirty turns false.
        return ListChanged(this with { Rows = nextRows, NextRid = nextRid, BlankCount = blanks, RawBase = Raw, RawKey = RawKeyOf(Raw) });
    }

    /// <summary>改一行且不换身份。</summary>
    public NapkinRingBatch SetRow(string rid, string? name = null, bool? selected = null)
    {
        ArgumentNullException.ThrowIfNull(rid);
        var index = IndexOf(rid);
        if (index < 0)
        {
            return this;
        }
        var row = Rows[index];
        // A null argument keeps the current value. Record equality catches a no-op, which returns
        // this without invalidating.
        var next = row with { Name = name ?? row.Name, Selected = selected ?? row.Selected };
        if (next == row)
        {
            return this;
        }
        var replacement = Rows.ToList();
        replacement[index] = next;
        return ListChanged(this with { Rows = replacement });
    }

    /// <summary>在此行后加且聚焦名字格。</summary>
    public NapkinRingBatch InsertRow(string? afterRid)
    {
        // A null or unknown rid appends the row at the end.
        var index = afterRid is null ? -1 : IndexOf(afterRid);
        // An inserted row has no source line, empty text and starts selected; Focus is set to its
        // rid.
        var row = new NapkinRingBatchRow("r" + NextRid.ToString(CultureInfo.InvariantCulture), null, "", "", true);
        var replacement = Rows.ToList();
        replacement.Insert(index < 0 ? replacement.Count : index + 1, row);
        return ListChanged(this with { Rows = replacement, NextRid = NextRid + 1, Focus = row.Rid });
    }

    /// <summary>删一行；最后一行也允许。</summary>
    public NapkinRingBatch DeleteRow(string rid)
    {
        ArgumentNullException.ThrowIfNull(rid);
        if (IndexOf(rid) < 0)
        {
            return this;
        }
        return ListChanged(this with { Rows = new ReadOnlyCollection<NapkinRingBatchRow>([.. Rows.Where(r => r.Rid != rid)]) });
    }

    /// <summary>文档序邻位互换。</summary>
    public NapkinRingBatch MoveRow(string rid, int delta)
    {
        ArgumentNullException.ThrowIfNull(rid);
        var index = IndexOf(rid);
        // delta is not limited to ±1: the rows at index and index+delta trade places. A target
        // outside the list leaves the batch unchanged.
        var nextIndex = index + delta;
        if (index < 0 || nextIndex < 0 || nextIndex >= Rows.Count)
        {
            return this;
        }
        var replacement = Rows.ToList();
        (replacement[index], replacement[nextIndex]) = (replacement[nextIndex], replacement[index]);
        return ListChanged(this with { Rows = replacement });
    }

    /// <summary>先窗口白名单并规范 setDraft。</summary>
    public NapkinRingBatch SetStyle(IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        var style = Style;
        // Changes apply one by one in the map's enumeration order, each on top of the previous
        // result.
        foreach (var (name, value) in changes)
        {
            // A "style" entry holding an enum goes through StyleDraft with its preset value. Any
            // other entry is merged through Apply as a one-entry map.
            style = name == "style" && value is TemplateEnumValue preset
                ? NapkinRingParameterResolver.StyleDraft(style, preset.Value)
                : NapkinRingParameterResolver.Apply(style, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [name] = value });
        }
        // Even an empty change set invalidates and bumps ListRev. Ack resets, so a text-off
        // confirmation must be given again for the new style.
        return ListChanged(this with { Style = style, StyleKey = StyleKeyOf(style), Ack = false });
    }

    /// <summary>切换字号模式并作废结果。</summary>
    public NapkinRingBatch SetMode(string mode)
    {
        ArgumentNullException.ThrowIfNull(mode);
        // Only the three Mode constants are accepted; anything else throws.
        if (!new HashSet<string>(StringComparer.Ordinal) { ModeEach, ModeUniform, ModeManual }.Contains(mode))
        {
            throw new ArgumentException("不是 F33 批量字号模式。", nameof(mode));
        }
        // Setting the same mode returns this and keeps results.
        return mode == Mode ? this : ListChanged(this with { Mode = mode });
    }

    /// <summary>改手动高度原文并作废结果。</summary>
    public NapkinRingBatch SetManualHeight(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // The comparison is on raw strings, not parsed numbers, so any textual difference
        // invalidates.
        return raw == ManualHeight ? this : ListChanged(this with { ManualHeight = raw });
    }

    /// <summary>设置无文字确认。</summary>
    public NapkinRingBatch WithAck(bool ack) => this with { Ack = ack };
    /// <summary>设置聚焦行。</summary>
    public NapkinRingBatch WithFocus(string? rid) => this with { Focus = rid };

    /// <summary>每条孪生共用的篇级样式键。</summary>
    public static string StyleKeyOf(IReadOnlyDictionary<string, TemplateParameterValue> style)
    {
        ArgumentNullException.ThrowIfNull(style);
        // Parameters whose key starts with any evidence kind followed by a dot are left out of the
        // key.
        var parameters = style
            .Where(p => !NapkinRingTemplateDefinition.EvidenceKinds.Any(k => p.Key.StartsWith(k + ".", StringComparison.Ordinal)))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The row text is blanked, so names never change the key and every row of the batch shares
        // it.
        parameters["t1.s"] = new TemplateTextValue("");
        // The canonical form is hashed with SHA-256 over UTF-8 and cut to its first 16 lowercase
        // hex characters, which is 64 bits.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(NapkinRingParameterResolver.Canonical(parameters)))).Substring(0, 16);
    }

    /// <summary>生成可否，顺序即提示优先级。</summary>
    public string? GenerateBlock()
    {
        // Checks run in priority order and the first match wins. GenerateBlockMessage maps each
        // code to its phrase; null means a run may start.
        if (Status == StatusGenerating)
        {
            return "busy";
        }
        if (RawDirty)
        {
            return "raw";
        }
        // At least one selected row is needed; unselected rows do not count.
        if (!Rows.Any(r => r.Selected))
        {
            return "empty";
        }
        return Mode == ModeManual && ManualHeightValue is null ? "manual" : null;
    }

    /// <summary>按钮禁用说明。</summary>
    public string? GenerateBlockMessage() => GenerateBlock() switch
    {
        "busy" => NapkinRingParameterResolver.Phrase("batch.gen.busy"),
        "raw" => NapkinRingParameterResolver.Phrase("batch.gen.raw"),
        "empty" => NapkinRingParameterResolver.Phrase("batch.gen.empty"),
        "manual" => NapkinRingParameterResolver.Phrase("batch.gen.manual"),
        _ => null,
    };

    /// <summary>清结果并记 token。</summary>
    public NapkinRingBatch? BeginGenerate(long token)
    {
        // Invalidated stores token 0, so only a positive token can tell a live run from a cleared
        // one.
        if (token <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(token), "生成令牌必须大于 0。");
        }
        // Returns null when blocked; otherwise it enters generating with Done, results and
        // UniformHeight reset. Take Context after this call so it carries the new token.
        return GenerateBlock() is not null ? null
            : this with { Status = StatusGenerating, Token = token, Done = 0, Results = NoResults, UniformHeight = null };
    }

    /// <summary>RPC 完成时重查身份。</summary>
    public bool IsLive(NapkinRingBatchContext context, long projectGeneration)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Every Context field must still match, status must still be generating, and the caller's
        // project generation must agree too. WithProgress sets Done to the given value only under
        // this check and does not require it to rise. CancelGenerate invalidates only while
        // generating.
        return Bid == context.Bid && Token == context.Token && ListRev == context.ListRev
            && RawRev == context.RawRev && StyleKey == context.StyleKey && Status == StatusGenerating
            && projectGeneration == context.ProjectGeneration && ProjectGeneration == context.ProjectGeneration;
    }

    /// <summary>同身份才涨 Done。</summary>
    public NapkinRingBatch WithProgress(NapkinRingBatchContext context, long projectGeneration, int done)
        => IsLive(context, projectGeneration) ? this with { Done = done } : this;

    /// <summary>同身份才进入 ready。</summary>
    public NapkinRingBatch? Complete(NapkinRingBatchContext context, long projectGeneration,
        IReadOnlyDictionary<string, NapkinRingBatchRowResult> results, double? uniformHeight)
    {
        ArgumentNullException.ThrowIfNull(results);
        // A stale call returns this unchanged, not null. The results are copied into a map with
        // ordinal keys, and Done is set to the selected row count.
        return IsLive(context, projectGeneration)
            ? this with
            {
                Status = StatusReady,
                Results = new Dictionary<string, NapkinRingBatchRowResult>(results, StringComparer.Ordinal),
                UniformHeight = uniformHeight,
                Done = SelectedRows.Count
            }
            : this;
    }

    /// <summary>正在生成时作废异步。</summary>
    public NapkinRingBatch CancelGenerate() => Status == StatusGenerating ? Invalidated() : this;

    /// <summary>spec 第 10 条：每行参数。</summary>
    public Dictionary<string, TemplateParameterValue> RowParameters(NapkinRingBatchRow row, double? height)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Starts from a copy of the batch style and puts the row's name in t1.s.
        var parameters = new Dictionary<string, TemplateParameterValue>(Style, StringComparer.Ordinal) { ["t1.s"] = new TemplateTextValue(row.Name) };
        // A height sets t1.am to manual with t1.h; null selects auto.
        if (height is double fixedHeight)
        {
            parameters["t1.am"] = new TemplateEnumValue("manual");
            parameters["t1.h"] = new TemplateNumberValue(fixedHeight);
        }
        else
        {
            parameters["t1.am"] = new TemplateEnumValue("auto");
        }
        return parameters;
    }

    /// <summary>写孪生且不打字号外环。</summary>
    public Dictionary<string, TemplateParameterValue> CommitParameters(NapkinRingBatchRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // In each mode rows get auto height; the other modes apply UniformHeight, and a null
        // UniformHeight also falls back to auto. The result is normalized with the copy records.
        var parameters = NapkinRingParameterResolver.Apply(
            RowParameters(row, Mode == ModeEach ? null : UniformHeight),
            NapkinRingParameterResolver.RecordsForCopy());
        // batch.src stores the origin's text form, built from the batch id, row id and source
        // line.
        parameters["batch.src"] = new TemplateTextValue(OriginOf(row).ToText());
        return parameters;
    }

    /// <summary>行来源。</summary>
    public NapkinRingBatchOrigin OriginOf(NapkinRingBatchRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return new NapkinRingBatchOrigin(Bid, row.Rid, row.Line);
    }

    /// <summary>集成服后缀。</summary>
    public string SuiteName(NapkinRingBatchRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // An empty row name or an empty preset each falls back to its phrase.
        var preset = NapkinRingParameterResolver.T(Style, "preset");
        return NapkinRingParameterResolver.Phrase("batch.suite",
            row.Name.Length > 0 ? row.Name : NapkinRingParameterResolver.Phrase("batch.suite.plain"),
            preset.Length > 0 ? preset : NapkinRingParameterResolver.Phrase("batch.suite.batch"));
    }

    /// <summary>记录行与尾随问题用。</summary>
    public static string LineLabel(NapkinRingBatchRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Parsed rows show their 1-based source line; inserted rows, which have none, show the
        // new-line phrase.
        return row.Line is int line ? line.ToString(CultureInfo.InvariantCulture) : NapkinRingParameterResolver.Phrase("batch.line.new");
    }

    /// <summary>同名行多于一条。</summary>
    public bool IsDuplicate(NapkinRingBatchRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Names are compared with ordinal equality across all rows, selected or not. The row
        // itself is counted, so this is true only when another row has the same name.
        return Rows.Count(r => r.Name == row.Name) > 1;
    }

    /// <summary>
    /// 单行结果：错误在前，nkHit 在后，两者都使该行不通过。
    /// </summary>
    public static NapkinRingBatchRowResult RowResult(string name, bool textOff,
        IEnumerable<(string Code, string Severity, string Message)> issues,
        double? height = null,
        IReadOnlyList<double>? envelope = null,
        string? signature = null,
        double? fitHeight = null,
        bool? fitOk = null,
        IReadOnlyList<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(issues);
        // The list is built once because the issues are walked twice.
        var issueList = issues.ToList();
        // Only error-severity issues other than nkHit become failures; nkHit is kept at any
        // severity, and other issues are dropped. Head keeps each message only up to the first
        // "——".
        var failures = issueList.Where(i => i.Severity == "error" && i.Code != "nkHit")
            .Select(i => new NapkinRingBatchRowIssue(i.Code, Head(i.Message))).ToList();
        var hits = issueList.Where(i => i.Code == "nkHit").Select(i => new NapkinRingBatchRowIssue("nkHit", Head(i.Message))).ToList();
        // Length is taken with ScalarLength and compared against a fixed limit of 32.
        var rowLength = NapkinRingParameterResolver.ScalarLength(name);
        // With text on, an empty or whitespace-only name puts rowEmpty first.
        if (!textOff && string.IsNullOrWhiteSpace(name))
        {
            failures.Insert(0, new NapkinRingBatchRowIssue("rowEmpty", NapkinRingParameterResolver.Phrase("rowEmpty")));
        }
        // txtLong goes first unless an issue with that code already arrived.
        if (rowLength > 32 && failures.All(x => x.Code != "txtLong"))
        {
            failures.Insert(0, new NapkinRingBatchRowIssue("txtLong", NapkinRingParameterResolver.Phrase("batch.row.txtLong", rowLength, 32)));
        }
        // With text off, a long name keeps failures only up to and including the first txtLong,
        // which the step above guarantees exists. Example: 40 scalars and errors [a, b] give
        // [txtLong, a, b], cut to [txtLong].
        if (textOff && rowLength > 32)
        {
            failures = [.. failures.Take(failures.FindIndex(x => x.Code == "txtLong") + 1)];
        }
        // Any failure or any nkHit fails the row; failures come before hits in the issue list.
        var ok = failures.Count == 0 && hits.Count == 0;
        return new NapkinRingBatchRowResult(ok, height, envelope, new ReadOnlyCollection<NapkinRingBatchRowIssue>([.. failures, .. hits]),
            warnings ?? Array.Empty<string>(), signature, fitHeight, fitOk);
    }

    /// <summary>可铺成功项的最小高度，向下取两位小数。</summary>
    public static double? UniformHeightOf(IEnumerable<NapkinRingBatchRowResult> selectedResults)
    {
        ArgumentNullException.ThrowIfNull(selectedResults);
        // Only results with FitOk true and a finite FitHeight count. Null entries are skipped,
        // which UniformHeightOfSelected relies on for rows without a result.
        var fits = selectedResults
            .Where(r => r?.FitOk is true && r.FitHeight is double h && double.IsFinite(h))
            .Select(r => r.FitHeight!.Value).ToList();
        // The minimum is floored to two decimals: fits of 7.456 and 8.1 give 7.45. No fit gives
        // null.
        return fits.Count == 0 ? null : Math.Floor(fits.Min() * 100) / 100;
    }

    /// <summary>当前复选行的统一高度。</summary>
    public double? UniformHeightOfSelected() => UniformHeightOf(SelectedRows.Select(r => Results.GetValueOrDefault(r.Rid)!));

    /// <summary>本地复验写棒照单，不调 CAD。</summary>
    public static NapkinRingBatchCommitCheck ValidateCommit(NapkinRingBatch? batch, long projectGeneration, long token)
    {
        // Checks run in a fixed order and return the first failure: missing batch, generation
        // mismatch, dirty text, no selection, stale token or status, over 50 selected rows,
        // failing rows, then text off without Ack.
        if (batch is null)
        {
            return Check("gone", NapkinRingParameterResolver.Phrase("batch.reject.gone"));
        }
        if (batch.ProjectGeneration != projectGeneration)
        {
            // A project-generation mismatch uses the StatusGenerating constant as its reason code.
            return Check(StatusGenerating, NapkinRingParameterResolver.Phrase("batch.reject.gen"));
        }
        if (batch.RawDirty)
        {
            return Check("raw", NapkinRingParameterResolver.Phrase("batch.reject.raw"));
        }
        var selected = batch.SelectedRows;
        if (selected.Count == 0)
        {
            return Check("empty", NapkinRingParameterResolver.Phrase("batch.reject.empty"));
        }
        // The token must equal the one stored by BeginGenerate, and status must be ready, which
        // only Complete sets.
        if (batch.Status != StatusReady || token != batch.Token)
        {
            return Check("stale", NapkinRingParameterResolver.Phrase("batch.reject.stale"));
        }
        if (selected.Count > 50)
        {
            return Check("max", NapkinRingParameterResolver.Phrase("batch.reject.max", selected.Count, 50));
        }
        // A selected row with no result and one whose result is not ok both count. The message
        // gives the first such row's line label and the total, and that row's rid becomes the
        // focus.
        var missing = selected.Where(r => !batch.Results.TryGetValue(r.Rid, out var result) || !result.Ok).ToList();
        if (missing.Count > 0)
        {
            return Check("rows", NapkinRingParameterResolver.Phrase("batch.reject.rows", LineLabel(missing[0]), missing.Count), missing[0].Rid);
        }
        // Success has an empty reason and message, no focus, and the selected rows in list order.
        return batch.TextOff && !batch.Ack
            ? Check("notext", NapkinRingParameterResolver.Phrase("batch.reject.notext"))
            : new NapkinRingBatchCommitCheck(true, "", "", null, selected);
    }

    /// <summary>实例写棒照单。</summary>
    public NapkinRingBatchCommitCheck ValidateCommit(long projectGeneration, long token) => ValidateCommit(this, projectGeneration, token);

    /// <summary>
    /// Without the separator, the whole message is returned.
    /// </summary>
    internal static string Head(string message) => message.Split("——", StringSplitOptions.None)[0];
    /// <summary>
    /// A failed check always carries an empty row list.
    /// </summary>
    internal static NapkinRingBatchCommitCheck Check(string reason, string message, string? focus = null)
        => new(false, reason, message, focus, Array.Empty<NapkinRingBatchRow>());
    /// <summary>
    /// Invalidated does not touch ListRev, so this sets it one above the incoming revision.
    /// </summary>
    private static NapkinRingBatch ListChanged(NapkinRingBatch b) => b.Invalidated() with { ListRev = b.ListRev + 1 };
    /// <summary>
    /// Token 0 makes later IsLive calls fail against any earlier Context; Ack and Focus are kept.
    /// </summary>
    private NapkinRingBatch Invalidated() => this with { Status = StatusEdit, Results = NoResults, UniformHeight = null, Done = 0, Token = 0 };
    /// <summary>
    /// Linear ordinal search that returns the first match, or -1.
    /// </summary>
    private int IndexOf(string rid) { for (var i = 0; i < Rows.Count; i++) { if (Rows[i].Rid == rid) { return i; } } return -1; }

    /// <summary>
    /// Trims the whitespace set of JavaScript's String.prototype.trim rather than .NET's Trim.
    /// </summary>
    private static string JsTrim(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && IsJsSpace(text[start]))
        {
            start++;
        }
        while (end > start && IsJsSpace(text[end - 1]))
        {
            end--;
        }
        return text.Substring(start, end - start);

        // This differs from char.IsWhiteSpace in two places: U+FEFF counts as space and U+0085
        // does not.
        static bool IsJsSpace(char c) => c == 0xFEFF || (char.IsWhiteSpace(c) && c != 0x0085);
    }
}
