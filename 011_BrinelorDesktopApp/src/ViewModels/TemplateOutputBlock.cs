/*
 * Carries one or more per-item design blocks inside an exception. The message joins each block's
 * Detail with newlines, Summary joins each Summary, and ItemId is taken from the first block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>单件设计阻断。</summary>
public sealed record TemplateOutputBlock(Guid ItemId, string Summary, string Detail);

/// <summary>输出边界的结构化阻断。</summary>
public sealed class TemplateOutputBlockedException : InvalidOperationException
{
    /// <summary>
    /// Single-item form, where the message serves as both the summary and the detail.
    /// </summary>
    public TemplateOutputBlockedException(Guid itemId, string message)
        : this([new TemplateOutputBlock(itemId, message, message)]) {}

    public TemplateOutputBlockedException(IReadOnlyList<TemplateOutputBlock> blocks)
        : base(string.Join("\n", (blocks ?? throw new ArgumentNullException(nameof(blocks))).Select(block => block.Detail)))
    {
        // A null list is rejected inside the base call, and an empty list is rejected here.
        if (blocks.Count == 0) throw new ArgumentException("至少需要一件受阻物品。", nameof(blocks));
        Blocks = blocks;
        ItemId = blocks[0].ItemId;
    }

    public Guid ItemId { get; }
    public IReadOnlyList<TemplateOutputBlock> Blocks { get; }
    public string Summary => string.Join("\n", Blocks.Select(block => block.Summary));
}
