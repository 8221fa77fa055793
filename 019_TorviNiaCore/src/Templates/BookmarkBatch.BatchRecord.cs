/*
 * An immutable record models a batch of bookmark labels made from pasted text: each non-blank line
 * becomes a row, and rows, style, font-size mode and generation status are tracked together. Edits
 * return a new record, or the same one when nothing changes; row, style, mode and manual-height
 * edits go through ListChanged, which bumps ListRev and drops any generation state, while raw-text
 * edits bump RawRev. A run goes BeginGenerate, then WithProgress and Complete, which apply only
 * while IsLive still matches the Context read after the run began. ValidateCommit then checks the
 * ready batch in a fixed order before rows are committed with CommitParameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates
{
    /// <summary>
    /// 预制标牌批量生成的批次模型：原文解析、增删行、字号模式、生成状态与提交判词。
    /// 纯逻辑：令牌与随机来源由外层给入。
    /// </summary>
    public sealed record BookmarkBatch(
        string Bid,
        long ProjectGeneration,
        IReadOnlyDictionary<string, TemplateParameterValue> Style,
        string StyleKey,
        string From,
        string Raw,
        string RawBase,
        string RawKey,
        long RawRev,
        IReadOnlyList<BookmarkBatchRow> Rows,
        int NextRid,
        long ListRev,
        string Mode,
        string ManualHeight,
        int BlankCount,
        string Status,
        long Token,
        IReadOnlyDictionary<string, BookmarkBatchRowResult> Results,
        double? UniformHeight,
        bool Ack,
        int Done,
        string? Focus)
    {
        /// <summary>
        /// SetMode accepts only these three values; GenerateBlock needs a positive
        /// ManualHeightValue only in ModeManual, and CommitParameters passes a height only when the
        /// mode is not ModeEach.
        /// </summary>
        public const string ModeEach = "each";
        public const string ModeUniform = "uni";
        public const string ModeManual = "man";

        /// <summary>
        /// BeginGenerate moves edit to gen, Complete moves gen to ready, and Invalidated returns
        /// any status to edit; ValidateCommit accepts only ready.
        /// </summary>
        public const string StatusEdit = "edit";
        public const string StatusGenerating = "gen";
        public const string StatusReady = "ready";

        /// <summary>
        /// Kept as raw text like user input and parsed on demand by ManualHeightValue.
        /// </summary>
        public const string DefaultManualHeight = "9";
        public const string DefaultStylePresetId = "P02";

        /// <summary>行分隔：LF/CRLF/CR 视作同一换行。</summary>
        private static readonly Regex LineBreak = new("\\r\\n|\\r|\\n", RegexOptions.CultureInvariant);

        /// <summary>
        /// Shared empty result map used by every reset; nothing in this record writes to it.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, BookmarkBatchRowResult> NoResults =
            new Dictionary<string, BookmarkBatchRowResult>(StringComparer.Ordinal);

        /// <summary>
        /// The style is passed through Apply with the copy records before its key is taken. RawKey
        /// starts as the key of "", which is "[]", so an empty or null raw leaves the batch clean
        /// with no rows; any other raw is parsed at once. NextRid starts at 1, so the first parsed
        /// row gets id "r1".
        /// </summary>
        public static BookmarkBatch Create(
            string bid, long projectGeneration, IReadOnlyDictionary<string, TemplateParameterValue> style,
            string from, string? raw = null)
        {
            ArgumentNullException.ThrowIfNull(bid);
            ArgumentNullException.ThrowIfNull(style);
            ArgumentNullException.ThrowIfNull(from);
            var effective = BookmarkParameterResolver.Apply(style, BookmarkParameterResolver.RecordsForCopy());
            var batch = new BookmarkBatch(
                bid, projectGeneration, effective, StyleKeyOf(effective), from, raw ?? "", "", RawKeyOf(""),
                0, Array.Empty<BookmarkBatchRow>(), 1, 0, ModeEach, DefaultManualHeight, 0,
                StatusEdit, 0, NoResults, null, false, 0, null);
            return string.IsNullOrEmpty(raw) ? batch : batch.Parse();
        }

        /// <summary>
        /// 把文本框原始串规范成脏判词的键：按行切分（CRLF/CR→LF）、裁掉尾部连续的空行（中间的空行保留），
        /// 再序列化成 JSON。
        /// </summary>
        public static string RawKeyOf(string? text)
        {
            // Only truly empty trailing lines are dropped, not whitespace-only ones. Example:
            // "a\r\nb\n\n" splits to ["a","b","",""], trims to ["a","b"] and serializes to
            // ["a","b"], the same key as "a\nb", so line-ending changes and extra final newlines
            // do not make the text dirty.
            var lines = LineBreak.Split(text ?? "").ToList();
            while (lines.Count > 0 && lines[^1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            return JsonSerializer.Serialize(lines);
        }

        /// <summary>文本框原始串是否已偏离上次解析时的原文——生成与提交都据此拦截。</summary>
        public bool RawDirty => RawKeyOf(Raw) != RawKey;

        /// <summary>有没有待处理内容：表格里有行，或原始文本里有非空白字符。</summary>
        public bool Pending => Rows.Count > 0 || JsTrim(Raw).Length > 0;

        /// <summary>批次存在且有待处理内容。</summary>
        public static bool IsPending(BookmarkBatch batch) => batch?.Pending == true;

        /// <summary>
        /// Builds a new list on each read, in table order.
        /// </summary>
        public IReadOnlyList<BookmarkBatchRow> SelectedRows => [.. Rows.Where(r => r.Selected)];

        public bool TextOff => !BookmarkParameterResolver.NameEnabled(Style);

        /// <summary>手动字号的数值；非有限数或不大于 0 时为 null。</summary>
        public double? ManualHeightValue
        {
            // ParseNumber may return NaN; the negated comparison also rejects NaN. Example: "0"
            // gives null, "9" gives 9.
            get
            {
                var value = BookmarkParameterResolver.ParseNumber(ManualHeight);
                if (!double.IsFinite(value) || !(value > 0))
                {
                    return null;
                }
                return value;
            }
        }

        /// <summary>
        /// Snapshot of the identity fields at the moment of reading; read it after BeginGenerate so
        /// it carries the run's token.
        /// </summary>
        public BookmarkBatchContext Context =>
            new(Bid, ProjectGeneration, Token, ListRev, RawRev, StyleKey);

        /// <summary>
        /// Rows are not reparsed here. RawRev rises on any change, but results are dropped only
        /// when the normalized key changes, or during a run, where the new RawRev would already
        /// make IsLive fail. Example: appending one final newline keeps ready results.
        /// </summary>
        public BookmarkBatch SetRaw(string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            if (value == Raw)
            {
                return this;
            }
            var keyChanged = RawKeyOf(value) != RawKey;
            var next = this with { Raw = value, RawRev = RawRev + 1 };
            return keyChanged || Status == StatusGenerating ? next.Invalidated() : next;
        }

        /// <summary>
        /// Restores the text of the last Parse; status and results are left as they are.
        /// </summary>
        public BookmarkBatch RevertRaw()
        {
            if (!RawDirty)
            {
                return this;
            }
            return this with { Raw = RawBase, RawRev = RawRev + 1 };
        }

        /// <summary>把原文逐行解析成表格行：空白行只计数，其余行按原文行号入表并默认选中。</summary>
        public BookmarkBatch Parse()
        {
            var lines = LineBreak.Split(Raw).ToList();
            if (lines.Count > 0 && lines[^1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            var nextRid = NextRid;
            var blanks = 0;
            var rows = new List<BookmarkBatchRow>();
            for (var i = 0; i < lines.Count; i++)
            {
                var name = JsTrim(lines[i]);
                if (name.Length == 0)
                {
                    blanks++;
                }
                else
                {
                    rows.Add(new BookmarkBatchRow(
                        "r" + nextRid.ToString(CultureInfo.InvariantCulture), i + 1, lines[i], name, true));
                    nextRid++;
                }
            }
            // Setting RawBase and RawKey from the parsed text makes RawDirty false afterwards.
            return ListChanged(this with
            {
                Rows = rows,
                NextRid = nextRid,
                BlankCount = blanks,
                RawBase = Raw,
                RawKey = RawKeyOf(Raw),
            });
        }

        /// <summary>
        /// A null argument keeps that field. Record equality detects a no-op, which returns the
        /// same instance without bumping ListRev; an unknown rid is ignored.
        /// </summary>
        public BookmarkBatch SetRow(string rid, string? name = null, bool? selected = null)
        {
            ArgumentNullException.ThrowIfNull(rid);
            var index = IndexOf(rid);
            if (index < 0)
            {
                return this;
            }
            var old = Rows[index];
            var row = old with { Name = name ?? old.Name, Selected = selected ?? old.Selected };
            if (row == old)
            {
                return this;
            }
            var rows = Rows.ToList();
            rows[index] = row;
            return ListChanged(this with { Rows = rows });
        }

        /// <summary>
        /// A null or unknown afterRid appends at the end. Example: rows [r1,r2] with NextRid 3,
        /// insert after r1 gives [r1,r3,r2]. The new row has no line number, which LineLabel shows
        /// as the new-row phrase, and takes focus.
        /// </summary>
        public BookmarkBatch InsertRow(string? afterRid)
        {
            var index = afterRid == null ? -1 : IndexOf(afterRid);
            var row = new BookmarkBatchRow(
                "r" + NextRid.ToString(CultureInfo.InvariantCulture), null, "", "", true);
            var rows = Rows.ToList();
            rows.Insert(index < 0 ? rows.Count : index + 1, row);
            return ListChanged(this with { Rows = rows, NextRid = NextRid + 1, Focus = row.Rid });
        }

        /// <summary>
        /// Unknown ids change nothing; NextRid is not lowered, so a deleted id is not handed out
        /// again.
        /// </summary>
        public BookmarkBatch DeleteRow(string rid)
        {
            ArgumentNullException.ThrowIfNull(rid);
            if (IndexOf(rid) < 0)
            {
                return this;
            }
            return ListChanged(this with { Rows = [.. Rows.Where(r => r.Rid != rid)] });
        }

        /// <summary>
        /// Swaps the row with the one at index+delta, so a delta of 1 or -1 moves it one step; a
        /// target outside the table returns the batch unchanged.
        /// </summary>
        public BookmarkBatch MoveRow(string rid, int delta)
        {
            ArgumentNullException.ThrowIfNull(rid);
            var index = IndexOf(rid);
            var target = index + delta;
            if (index < 0 || target < 0 || target >= Rows.Count)
            {
                return this;
            }
            var rows = Rows.ToList();
            (rows[index], rows[target]) = (rows[target], rows[index]);
            return ListChanged(this with { Rows = rows });
        }

        /// <summary>逐项改式样：整套式样预置走式样草稿，其余键单独套用；改后需重新确认。</summary>
        public BookmarkBatch SetStyle(IReadOnlyDictionary<string, TemplateParameterValue> changes)
        {
            // Changes apply one key at a time in the map's enumeration order, each on top of the
            // previous result. Ack is cleared so a text-off batch needs confirming again, and the
            // style key is recomputed for IsLive.
            ArgumentNullException.ThrowIfNull(changes);
            IReadOnlyDictionary<string, TemplateParameterValue> style = Style;
            foreach (var (key, value) in changes)
            {
                if (key == "style" && value is TemplateEnumValue preset)
                {
                    style = BookmarkParameterResolver.StyleDraft(style, preset.Value);
                }
                else
                {
                    style = BookmarkParameterResolver.Apply(
                        style, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = value });
                }
            }
            return ListChanged(this with { Style = style, StyleKey = StyleKeyOf(style), Ack = false });
        }

        /// <summary>
        /// Any other value throws; setting the current mode returns the same instance.
        /// </summary>
        public BookmarkBatch SetMode(string mode)
        {
            ArgumentNullException.ThrowIfNull(mode);
            if (mode is not (ModeEach or ModeUniform or ModeManual))
            {
                throw new ArgumentException("不是 F34 批量字号模式。", nameof(mode));
            }
            return mode == Mode ? this : ListChanged(this with { Mode = mode });
        }

        /// <summary>
        /// Only the raw text is stored; its validity is checked later through ManualHeightValue,
        /// but any change drops results.
        /// </summary>
        public BookmarkBatch SetManualHeight(string raw)
        {
            ArgumentNullException.ThrowIfNull(raw);
            return raw == ManualHeight ? this : ListChanged(this with { ManualHeight = raw });
        }

        /// <summary>
        /// Neither setter bumps ListRev or touches status, so they leave a run or ready results
        /// intact.
        /// </summary>
        public BookmarkBatch WithAck(bool ack) => this with { Ack = ack };

        public BookmarkBatch WithFocus(string? rid) => this with { Focus = rid };

        /// <summary>式样指纹：去掉证据类参数、清空行文本后取规范串的 SHA-256 前 16 位小写十六进制。</summary>
        public static string StyleKeyOf(IReadOnlyDictionary<string, TemplateParameterValue> style)
        {
            // Keys starting with an evidence kind plus "." are dropped and t1.s is blanked, so
            // styles differing only in evidence parameters or row text share a key. The SHA-256
            // hex is 64 characters; the first 16 are kept.
            ArgumentNullException.ThrowIfNull(style);
            var parameters = style
                .Where(p => !BookmarkTemplateDefinition.EvidenceKinds.Any(k => p.Key.StartsWith(k + ".", StringComparison.Ordinal)))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            parameters["t1.s"] = new TemplateTextValue("");
            return Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(BookmarkParameterResolver.Canonical(parameters, null))))[..16];
        }

        /// <summary>生成前的单阻塞项判词。</summary>
        public string? GenerateBlock()
        {
            // Returns only the first code in the order busy, raw, empty, manual; null means a run
            // may start.
            if (Status == StatusGenerating)
            {
                return "busy";
            }
            if (RawDirty)
            {
                return "raw";
            }
            if (!Rows.Any(r => r.Selected))
            {
                return "empty";
            }
            if (Mode == ModeManual && ManualHeightValue == null)
            {
                return "manual";
            }
            return null;
        }

        /// <summary>阻塞项对应的提示文案；无阻塞时为 null。</summary>
        public string? GenerateBlockMessage() => GenerateBlock() switch
        {
            "busy" => BookmarkParameterResolver.Phrase("batch.gen.busy"),
            "raw" => BookmarkParameterResolver.Phrase("batch.gen.raw"),
            "empty" => BookmarkParameterResolver.Phrase("batch.gen.empty"),
            "manual" => BookmarkParameterResolver.Phrase("batch.gen.manual"),
            _ => null,
        };

        /// <summary>
        /// 开始生成：有阻塞项时返回 null，否则登记令牌、清空旧结果并进入生成态。
        /// </summary>
        public BookmarkBatch? BeginGenerate(long token)
        {
            // Invalidated resets Token to 0, so a positive token is needed for a run's context to
            // differ from an idle one. A blocked batch yields null instead of throwing.
            if (token <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(token), "生成令牌必须大于 0。");
            }
            if (GenerateBlock() != null)
            {
                return null;
            }
            return this with
            {
                Status = StatusGenerating,
                Token = token,
                Done = 0,
                Results = NoResults,
                UniformHeight = null,
            };
        }

        /// <summary>
        /// Every row, style or raw edit changes ListRev, RawRev or StyleKey, and a reset zeroes
        /// Token and leaves gen, so work from an older run fails here. The current project
        /// generation and the batch's own must both equal the snapshot's.
        /// </summary>
        public bool IsLive(BookmarkBatchContext context, long projectGeneration)
        {
            ArgumentNullException.ThrowIfNull(context);
            return Bid == context.Bid &&
                Token == context.Token &&
                ListRev == context.ListRev &&
                RawRev == context.RawRev &&
                StyleKey == context.StyleKey &&
                Status == StatusGenerating &&
                projectGeneration == context.ProjectGeneration &&
                ProjectGeneration == context.ProjectGeneration;
        }

        /// <summary>
        /// Stale progress is ignored; done is stored without range checks.
        /// </summary>
        public BookmarkBatch WithProgress(
            BookmarkBatchContext context, long projectGeneration, int done)
        {
            if (!IsLive(context, projectGeneration))
            {
                return this;
            }
            return this with { Done = done };
        }

        /// <summary>生成仍属当前批次时收下整批结果并转为就绪态，否则原样返回。</summary>
        public BookmarkBatch Complete(
            BookmarkBatchContext context, long projectGeneration,
            IReadOnlyDictionary<string, BookmarkBatchRowResult> results, double? uniformHeight)
        {
            // Results are copied into a new ordinal map, so later changes to the caller's map do
            // not reach the batch. Done is set to the selected count whatever the map holds.
            ArgumentNullException.ThrowIfNull(results);
            if (!IsLive(context, projectGeneration))
            {
                return this;
            }
            var snapshot = new Dictionary<string, BookmarkBatchRowResult>(results, StringComparer.Ordinal);
            return this with
            {
                Status = StatusReady,
                Results = snapshot,
                UniformHeight = uniformHeight,
                Done = SelectedRows.Count,
            };
        }

        /// <summary>
        /// Only a running batch is reset; ListRev stays, but Token becomes 0, so the run's context
        /// no longer matches.
        /// </summary>
        public BookmarkBatch CancelGenerate() =>
            Status == StatusGenerating ? Invalidated() : this;

        /// <summary>某行生成用的整份参数：式样 + 行文本 + 高度模式。</summary>
        public Dictionary<string, TemplateParameterValue> RowParameters(BookmarkBatchRow row, double? height)
        {
            // Starts from a copy of the style and puts the row's name in t1.s. With a height it
            // forces manual sizing and writes t1.h; with null it sets auto and leaves any t1.h
            // from the style unchanged.
            ArgumentNullException.ThrowIfNull(row);
            var parameters = new Dictionary<string, TemplateParameterValue>(Style, StringComparer.Ordinal)
            {
                ["t1.s"] = new TemplateTextValue(row.Name),
            };
            if (height != null)
            {
                parameters["t1.am"] = new TemplateEnumValue("manual");
                parameters["t1.h"] = new TemplateNumberValue(height.Value);
            }
            else
            {
                parameters["t1.am"] = new TemplateEnumValue("auto");
            }
            return parameters;
        }

        /// <summary>提交时的整份参数：逐行模式不带统一字号，并写入批次来源戳 batch.src。</summary>
        public Dictionary<string, TemplateParameterValue> CommitParameters(BookmarkBatchRow row)
        {
            // In ModeEach the height is null, so each row sizes itself; the other modes use the
            // UniformHeight that Complete stored. After Apply, batch.src is stamped with the
            // origin text, which UsedBatchIds reads back.
            ArgumentNullException.ThrowIfNull(row);
            var height = Mode == ModeEach ? null : UniformHeight;
            var parameters = BookmarkParameterResolver.Apply(
                RowParameters(row, height), BookmarkParameterResolver.RecordsForCopy());
            parameters["batch.src"] = new TemplateTextValue(OriginOf(row).ToText());
            return parameters;
        }

        public BookmarkBatchOrigin OriginOf(BookmarkBatchRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            return new BookmarkBatchOrigin(Bid, row.Rid, row.Line);
        }

        /// <summary>套件名：行文本（空时用占位词）与预设名（空时用批量占位词）。</summary>
        public string SuiteName(BookmarkBatchRow row)
        {
            // Only a zero-length name takes the placeholder; a whitespace-only name is used as it
            // is.
            ArgumentNullException.ThrowIfNull(row);
            var preset = BookmarkParameterResolver.T(Style, "preset");
            return BookmarkParameterResolver.Phrase(
                "batch.suite", row.Name.Length > 0 ? row.Name : BookmarkParameterResolver.Phrase("batch.suite.plain"),
                preset.Length > 0 ? preset : BookmarkParameterResolver.Phrase("batch.suite.batch"));
        }

        /// <summary>表格「行」一列：原文行号；新增行没有行号，显示「新」。</summary>
        public static string LineLabel(BookmarkBatchRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            return row.Line is { } line ? line.ToString(CultureInfo.InvariantCulture) : BookmarkParameterResolver.Phrase("batch.line.new");
        }

        /// <summary>名称重复（仅提示、不拦提交）。</summary>
        public bool IsDuplicate(BookmarkBatchRow row)
        {
            // Exact ordinal match on Name, counting the row itself, hence more than one; empty
            // names count as duplicates of each other.
            ArgumentNullException.ThrowIfNull(row);
            return Rows.Count(r => r.Name == row.Name) > 1;
        }

        /// <summary>一行的判词：外层给入的 issues 分成阻塞项与提示项，再补空行与超长判词。</summary>
        public static BookmarkBatchRowResult RowResult(
            string name, bool textOff, IEnumerable<(string, string, string)> issues,
            double? height = null, IReadOnlyList<double>? envelope = null, string? signature = null,
            double? fitHeight = null, bool? fitOk = null, IReadOnlyList<string>? warnings = null)
        {
            // Issue tuples are read as code, severity, message. Errors other than pgHit block;
            // every pgHit becomes a note whatever its severity, and messages are cut at the dash
            // pair. Ok needs both lists empty, so a pgHit note alone fails the row. Example: a
            // 40-scalar name with text on and [("pgHit","warn","x——y")] gives blocking [txtLong],
            // notes [pgHit "x"], Ok false.
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(issues);
            var source = issues.ToList();
            var blocking = source.Where(i => i.Item2 == "error" && i.Item1 != "pgHit")
                .Select(i => new BookmarkBatchRowIssue(i.Item1, Blocking(i.Item3))).ToList();
            var notes = source.Where(i => i.Item1 == "pgHit").Select(i => new BookmarkBatchRowIssue("pgHit", Blocking(i.Item3))).ToList();
            if (!textOff && string.IsNullOrWhiteSpace(name))
            {
                blocking.Insert(0, new BookmarkBatchRowIssue("rowEmpty", BookmarkParameterResolver.Phrase("rowEmpty")));
            }
            var length = BookmarkParameterResolver.ScalarLength(name);
            if (length > 32)
            {
                if (!blocking.Any(x => x.Code == "txtLong"))
                {
                    blocking.Insert(0, new BookmarkBatchRowIssue("txtLong", BookmarkParameterResolver.Phrase("batch.row.txtLong", length, 32)));
                }
            }
            // With text off, everything after the first txtLong entry is dropped.
            if (textOff && length > 32)
            {
                blocking = blocking.Take(blocking.FindIndex(x => x.Code == "txtLong") + 1).ToList();
            }
            return new BookmarkBatchRowResult(
                blocking.Count == 0 && notes.Count == 0, height, envelope,
                new List<BookmarkBatchRowIssue>(blocking.Concat(notes)),
                warnings ?? Array.Empty<string>(), signature, fitHeight, fitOk);
        }

        /// <summary>整批统一字号：已选且 fitOk 行的 floor(min·100)/100；尚无可用估算时为 null。</summary>
        public static double? UniformHeightOf(IEnumerable<BookmarkBatchRowResult?> selectedResults)
        {
            // Null results and rows without a finite fitted height are skipped. Example: fitted
            // 9.876 and 10.2 give min 9.876, times 100 is 987.6, floored to 987, so 9.87.
            ArgumentNullException.ThrowIfNull(selectedResults);
            var estimates = selectedResults
                .Where(r => r is { FitOk: true, FitHeight: { } h } && double.IsFinite(h))
                .Select(r => r!.FitHeight!.Value).ToList();
            return estimates.Count == 0 ? null : Math.Floor(estimates.Min() * 100) / 100;
        }

        /// <summary>已选行结果上的统一字号（文本关时为 null）。</summary>
        public double? UniformHeightOfSelected()
        {
            if (TextOff)
            {
                return null;
            }
            // Selected rows with no result map to null and are skipped by UniformHeightOf.
            return UniformHeightOf(SelectedRows.Select(r => Results.GetValueOrDefault(r.Rid)));
        }

        /// <summary>去掉「——」之后的诊断补充。</summary>
        internal static string Blocking(string message) => message.Split("——")[0];

        /// <summary>
        /// A rejection carries no rows; focus is the rid to highlight, if any.
        /// </summary>
        internal static BookmarkBatchCommitCheck Reject(string reason, string message, string? focus = null) =>
            new(false, reason, message, focus, Array.Empty<BookmarkBatchRow>());

        /// <summary>提交前的采用判词：批次在场 → 项目代次 → 原文未改 → 有选中行 → 结果新鲜 → 数量上限 → 各行通过 → 文本关需确认。</summary>
        public static BookmarkBatchCommitCheck ValidateCommit(BookmarkBatch? batch, long projectGeneration, long token)
        {
            // A project-generation mismatch reuses the StatusGenerating value "gen" as its reason.
            // The stale check runs before the limit, so a batch that is not ready reports stale
            // even with over 50 rows. A selected row with no result counts as blocked; the message
            // names the first blocked row and the count, and focus goes to that row. Success
            // returns the selected rows.
            if (batch is null)
            {
                return Reject("gone", BookmarkParameterResolver.Phrase("batch.reject.gone"));
            }
            if (batch.ProjectGeneration != projectGeneration)
            {
                return Reject(StatusGenerating, BookmarkParameterResolver.Phrase("batch.reject.gen"));
            }
            if (batch.RawDirty)
            {
                return Reject("raw", BookmarkParameterResolver.Phrase("batch.reject.raw"));
            }
            var selected = batch.SelectedRows;
            if (selected.Count == 0)
            {
                return Reject("empty", BookmarkParameterResolver.Phrase("batch.reject.empty"));
            }
            if (batch.Status != StatusReady || token != batch.Token)
            {
                return Reject("stale", BookmarkParameterResolver.Phrase("batch.reject.stale"));
            }
            if (selected.Count > 50)
            {
                return Reject("max", BookmarkParameterResolver.Phrase("batch.reject.max", selected.Count, 50));
            }
            var blocked = selected.Where(r => !batch.Results.TryGetValue(r.Rid, out var x) || !x.Ok).ToList();
            if (blocked.Count > 0)
            {
                return Reject("rows", BookmarkParameterResolver.Phrase("batch.reject.rows", LineLabel(blocked[0]), blocked.Count), blocked[0].Rid);
            }
            if (batch.TextOff && !batch.Ack)
            {
                return Reject("notext", BookmarkParameterResolver.Phrase("batch.reject.notext"));
            }
            return new BookmarkBatchCommitCheck(true, "", "", null, selected);
        }

        public BookmarkBatchCommitCheck ValidateCommit(long projectGeneration, long token) => ValidateCommit(this, projectGeneration, token);

        /// <summary>
        /// Compares bid, token, both revisions and style key; Status, Ack, Results and project
        /// generation are not compared.
        /// </summary>
        public bool SameCommitIdentity(BookmarkBatch? now) =>
            now is not null && now.Bid == Bid && now.Token == Token && now.ListRev == ListRev &&
            now.RawRev == RawRev && now.StyleKey == StyleKey;

        /// <summary>
        /// 新批次句柄：前缀 B、七位大写十六进制，与已占用句柄去重；随机来源可由调用方给入。
        /// </summary>
        public static string NewBatchId(IEnumerable<string> used, Func<string>? next = null)
        {
            // The default source is a GUID in "N" form, 32 hex digits. Example: "3f9a0c1e…" gives
            // "B3F9A0C1". Characters are not checked to be hex. Draws repeat until a free id
            // appears.
            ArgumentNullException.ThrowIfNull(used);
            var taken = used.ToHashSet(StringComparer.Ordinal);
            next ??= () => Guid.NewGuid().ToString("N");
            while (true)
            {
                var hex = next();
                if (hex == null || hex.Length < 7)
                {
                    throw new InvalidOperationException("批次编号的随机来源至少给出 7 位十六进制。");
                }
                var candidate = "B" + hex[..7].ToUpperInvariant();
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// 已占用句柄：从一批实例参数里读出的批次来源戳的句柄。
        /// </summary>
        public static IReadOnlySet<string> UsedBatchIds(IEnumerable<IReadOnlyDictionary<string, TemplateParameterValue>> instances)
        {
            // Instances without a readable origin give null and are dropped by OfType.
            ArgumentNullException.ThrowIfNull(instances);
            return instances.Select(BookmarkBatchOrigin.Of).OfType<BookmarkBatchOrigin>()
                .Select(o => o.Bid).ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// ListRev is taken from the given batch, so it rises by exactly one per edit.
        /// </summary>
        private static BookmarkBatch ListChanged(BookmarkBatch b) => b.Invalidated() with { ListRev = b.ListRev + 1 };

        /// <summary>
        /// Clears everything a run produced, but not ListRev or RawRev.
        /// </summary>
        private BookmarkBatch Invalidated() =>
            this with { Status = StatusEdit, Results = NoResults, UniformHeight = null, Done = 0, Token = 0 };

        /// <summary>
        /// Linear scan with ordinal equality; returns the first match.
        /// </summary>
        private int IndexOf(string rid)
        {
            for (var i = 0; i < Rows.Count; i++)
            {
                if (Rows[i].Rid == rid)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>按 JS trim 的空白集裁两端：BOM 算空白，NEL 不算。</summary>
        private static string JsTrim(string text)
        {
            // Only the two ends are trimmed; interior whitespace stays.
            static bool Ws(char c) => c == '\uFEFF' || (char.IsWhiteSpace(c) && c != '\u0085');

            var start = 0;
            var end = text.Length;
            while (start < end && Ws(text[start]))
            {
                start++;
            }
            while (end > start && Ws(text[end - 1]))
            {
                end--;
            }
            return text[start..end];
        }
    }
}
