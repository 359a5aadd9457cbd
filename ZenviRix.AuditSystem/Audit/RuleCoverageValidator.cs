/*
 * Cross-checks every rule definition and UI binding in RuleDefinitionCatalog against the handler
 * registry and, through reflection, against the AuditRuleSet property tree. Validate walks the
 * definitions, then the bindings, then the per-type control counts, then the dependencies, and
 * turns each problem into a message instead of throwing. The finished result is stored in
 * RuleIntegrityStatus before it is returned.
 */
using System.Reflection;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Audit;

public static class RuleCoverageValidator
{
    /// <summary>
    /// Each expected count is compared with the number of distinct ControlIds of that control type,
    /// so adding or removing a bound control means changing the matching constant.
    /// </summary>
    public const int ExpectedRuntimeCheckBoxCount = 165;
    public const int ExpectedRuntimeTextBoxCount = 57;
    public const int ExpectedRuntimeComboBoxCount = 76;

    public static RuleCoverageValidationResult Validate()
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var all = RuleDefinitionCatalog.All;
        var bindings = RuleDefinitionCatalog.UiBindings;

        // The grouping is ordinal, so IDs that differ only in case count as different. Each
        // duplicated ID gives one error, however many copies it has.
        foreach (var duplicate in all.GroupBy(item => item.RuleId, StringComparer.Ordinal).Where(group => group.Count() > 1))
        {
            errors.Add($"RuleId 重复：{duplicate.Key}");
        }

        foreach (var definition in all)
        {
            if (string.IsNullOrWhiteSpace(definition.ChineseName)) errors.Add($"{definition.RuleId} 缺少中文名称。");
            if (string.IsNullOrWhiteSpace(definition.Category)) errors.Add($"{definition.RuleId} 缺少分类。");
            if (string.IsNullOrWhiteSpace(definition.AuditHandlerId)) errors.Add($"{definition.RuleId} 缺少 Handler。");
            if (!RuleExecutionRegistry.RegisteredHandlerIds.Contains(definition.AuditHandlerId)) errors.Add($"{definition.RuleId} 的 Handler {definition.AuditHandlerId} 未注册。");
            // These checks are chained with else-if. The owner type is compared only when the path
            // resolves, and the value type only when the owner type matches.
            if (!TryResolvePropertyPath(definition.SettingsPropertyPath, out var ownerType, out var property))
            {
                errors.Add($"{definition.RuleId} 的设置属性不存在：{definition.SettingsPropertyPath}");
            }
            else if (ownerType != definition.SettingsType)
            {
                errors.Add($"{definition.RuleId} 的 SettingsType 与属性路径不一致。");
            }
            else if (property is not null && property.PropertyType != definition.ValueType)
            {
                // A system rule may keep its value in a string property whatever its ValueType is.
                // Only that combination is let through.
                if (!(definition.IsSystemRule && property.PropertyType == typeof(string)))
                {
                    errors.Add($"{definition.RuleId} 的 ValueType 与属性类型不一致。");
                }
            }

            if (!definition.IsImplemented) errors.Add($"{definition.RuleId} 标记为未实现。");
            if (definition.SupportsPreciseLocation && definition.SupportedTargetTypes.Count == 0) errors.Add($"{definition.RuleId} 支持精准定位但没有 TargetType。");
            // If either export flag is false, the rule gets one combined error.
            if (!definition.SupportsWordSummary || !definition.SupportsExcelExport) errors.Add($"{definition.RuleId} 未完整接入 Word/Excel 汇总。");
            // A rule that is not a system rule needs at least one binding whose RuleId matches it
            // exactly.
            if (!definition.IsSystemRule && !bindings.Any(item => item.RuleId == definition.RuleId)) errors.Add($"{definition.RuleId} 没有界面入口且未标为系统规则。");
        }

        foreach (var binding in bindings)
        {
            if (!RuleDefinitionCatalog.ById.ContainsKey(binding.RuleId)) errors.Add($"界面控件 {binding.ControlId} 的 RuleId 不存在：{binding.RuleId}");
            if (!TryResolvePropertyPath(binding.SettingsPropertyPath, out _, out _)) errors.Add($"界面控件 {binding.ControlId} 的设置属性不存在：{binding.SettingsPropertyPath}");
        }

        // Counting distinct ControlIds means a control bound to several rules counts once. For
        // example, two checkbox bindings that share ControlId "x" count as 1.
        var checkBoxCount = bindings.Where(item => item.ControlType == RuleUiControlType.CheckBox).Select(item => item.ControlId).Distinct(StringComparer.Ordinal).Count();
        var textBoxCount = bindings.Where(item => item.ControlType == RuleUiControlType.TextBox).Select(item => item.ControlId).Distinct(StringComparer.Ordinal).Count();
        var comboBoxCount = bindings.Where(item => item.ControlType == RuleUiControlType.ComboBox).Select(item => item.ControlId).Distinct(StringComparer.Ordinal).Count();
        if (checkBoxCount != ExpectedRuntimeCheckBoxCount) errors.Add($"界面规则复选框映射应为 {ExpectedRuntimeCheckBoxCount}，实际 {checkBoxCount}。");
        if (textBoxCount != ExpectedRuntimeTextBoxCount) errors.Add($"界面规则输入框映射应为 {ExpectedRuntimeTextBoxCount}，实际 {textBoxCount}。");
        if (comboBoxCount != ExpectedRuntimeComboBoxCount) errors.Add($"界面规则下拉框映射应为 {ExpectedRuntimeComboBoxCount}，实际 {comboBoxCount}。");

        foreach (var definition in all)
        {
            foreach (var dependency in definition.DependencyRuleIds)
            {
                if (!all.Any(item => item.RuleId == dependency)) errors.Add($"{definition.RuleId} 的依赖规则不存在：{dependency}");
            }
        }

        var result = new RuleCoverageValidationResult
        {
            Errors = errors,
            Warnings = warnings,
            TotalRuleCount = all.Count,
            ImplementedRuleCount = all.Count(item => item.IsImplemented),
            UiRuleControlCount = checkBoxCount
        };
        RuleIntegrityStatus.Set(result);
        return result;
    }

    /// <summary>
    /// Runs only the implemented-flag and handler-registration checks, on any sequence it is given.
    /// It does not update RuleIntegrityStatus, and its handler message leaves out the handler ID.
    /// </summary>
    public static IReadOnlyList<string> FindDefinitionErrorsForTesting(IEnumerable<RuleDefinition> definitions)
    {
        var errors = new List<string>();
        foreach (var definition in definitions)
        {
            if (!definition.IsImplemented) errors.Add($"{definition.RuleId} 标记为未实现。");
            if (!RuleExecutionRegistry.RegisteredHandlerIds.Contains(definition.AuditHandlerId)) errors.Add($"{definition.RuleId} 的 Handler 未注册。");
        }
        return errors;
    }

    /// <summary>
    /// Starts at AuditRuleSet and resolves each dot-separated segment as a public instance property
    /// of the current type, then steps into that property's declared type. For "A.B", ownerType is
    /// the type of AuditRuleSet.A and property is B. A single segment fails, and empty segments are
    /// dropped, so "A..B" resolves the same as "A.B".
    /// </summary>
    private static bool TryResolvePropertyPath(string path, out Type? ownerType, out PropertyInfo? property)
    {
        ownerType = null;
        property = null;
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        Type currentType = typeof(AuditRuleSet);
        for (var index = 0; index < parts.Length; index++)
        {
            var currentProperty = currentType.GetProperty(parts[index], BindingFlags.Instance | BindingFlags.Public);
            if (currentProperty is null) return false;
            if (index == parts.Length - 1)
            {
                ownerType = currentType;
                property = currentProperty;
                return true;
            }
            currentType = currentProperty.PropertyType;
        }
        return false;
    }
}
