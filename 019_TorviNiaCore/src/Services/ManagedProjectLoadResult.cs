/*
 * Pairs a loaded project snapshot with its location token and exposes the snapshot's document
 * directly.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>
/// 应用管理的工程加载结果。LocationToken 会在必要时规范到当前工作区，
/// 让调用方无需理解底层文件布局。
/// </summary>
public sealed record ManagedProjectLoadResult(
    CadProjectSnapshot Snapshot,
    string LocationToken)
{
    public CadDocument Document => Snapshot.Document;
}
