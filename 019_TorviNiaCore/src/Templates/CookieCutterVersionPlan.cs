using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>版本迁移计划中的结构语义。Core 只保存迁移前后的实例版本号；
/// 何时需要上游重算、哪些角色因此过期，都由 AI 模块的版本计划者判断。</summary>
public sealed record CookieCutterVersionPlan(
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool IdentityOnly)> Members,
    bool IdentityOnly);
