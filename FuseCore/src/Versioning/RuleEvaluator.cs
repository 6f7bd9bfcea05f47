/*
 * RuleEnvironment describes the machine: OS name, architecture and the features switched on.
 * Evaluate walks a rules list and lets the last matching rule decide, while Matches tests one
 * rule's os and features fields against the environment.
 */
using System;
using System.Collections.Generic;

namespace Fuse.Core.Versioning;

/// <summary>规则求值所需的环境（OS、架构、启用开关）。</summary>
public sealed class RuleEnvironment
{
    /// <summary>Mojang os.name 的取值：windows / osx / linux。</summary>
    public string OsName { get; init; } = "windows";
    /// <summary>运行架构：x64 / x86 / arm64。</summary>
    public string Arch { get; init; } = "x64";
    /// <summary>已启用的 features（缺失的特性视为 false）。</summary>
    public HashSet<string> Features { get; init; } = new HashSet<string>();

    public static RuleEnvironment WindowsX64 { get; } = new() { OsName = "windows", Arch = "x64" };
    public static RuleEnvironment WindowsX86 { get; } = new() { OsName = "windows", Arch = "x86" };

    /// <summary>从一组显式 feature 开关构造环境。</summary>
    public static RuleEnvironment FromFeatureSet(IDictionary<string, bool>? features)
    {
        // Only switches set to true are stored, so false and absent keys look the same to Matches.
        var env = new RuleEnvironment();
        if (features is not null)
            foreach (var kv in features)
                if (kv.Value) env.Features.Add(kv.Key);
        return env;
    }
}

/// <summary>
/// 规则引擎：
/// 只有显式 allow 才启用，规则按顺序求值，后匹配覆盖前匹配；无 rules 字段即总是生效。
/// </summary>
public static class RuleEvaluator
{
    /// <summary>评估一组规则；rules 为 null 或空时返回 true（无规则即生效）。</summary>
    public static bool Evaluate(IReadOnlyList<McRule>? rules, RuleEnvironment env)
    {
        if (rules is null || rules.Count == 0) return true;

        // Starts denied, so if no rule matches, as with a single allow for osx on windows, the
        // element stays disabled.
        var allowed = false;
        foreach (var rule in rules)
        {
            if (Matches(rule, env))
                allowed = rule.Action == "allow";
        }
        return allowed;
    }

    /// <summary>单条规则是否匹配当前环境（action 维度不参与匹配）。</summary>
    public static bool Matches(McRule rule, RuleEnvironment env)
    {
        if (rule.Os is not null)
        {
            // Each os field is checked only when present; a rule naming just the OS matches every
            // architecture.
            if (rule.Os.Name is not null && !string.Equals(rule.Os.Name, env.OsName, StringComparison.OrdinalIgnoreCase))
                return false;
            if (rule.Os.Arch is not null && !string.Equals(rule.Os.Arch, env.Arch, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (rule.Features is not null)
        {
            foreach (var feature in rule.Features)
            {
                var actual = env.Features.Contains(feature.Key); // 缺失即 false
                // Every listed feature must equal its required value, so a rule that wants a
                // feature false matches when env lacks it.
                if (actual != feature.Value) return false;
            }
        }

        return true;
    }
}
