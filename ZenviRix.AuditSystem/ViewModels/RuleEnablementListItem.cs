/*
 * Wraps one rule's definition and stored enablement state as a bindable row. Changing IsEnabled
 * stamps a new modification time, raises change notices for the derived texts, then passes the
 * rule id and new value to the callback supplied by the owner.
 */
using System;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Helpers;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.ViewModels;

/// <summary>
/// 规则开关列表中的一行。
/// </summary>
public sealed class RuleEnablementListItem : ObservableObject
{
    private readonly Action<string, bool> _setEnabled;
    private bool _isEnabled;

    public RuleEnablementListItem(RuleDefinition definition, RuleEnablementEntry entry, Action<string, bool> setEnabled)
    {
        RuleId = definition.RuleId;
        RuleName = definition.ChineseName;
        RuleType = "身份审核";
        ModifiedAt = entry.ModifiedAt;
        _isEnabled = entry.Enabled;
        _setEnabled = setEnabled;
    }

    public string RuleId { get; }

    public string RuleName { get; }

    public string RuleType { get; }

    public DateTimeOffset ModifiedAt { get; private set; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // When SetProperty reports no change, this returns early, so assigning the current
            // value neither updates ModifiedAt nor calls the callback.
            if (!SetProperty(ref _isEnabled, value, nameof(IsEnabled)))
            {
                return;
            }

            ModifiedAt = DateTimeOffset.Now;
            // ModifiedAtText and StatusText are computed from other members, so their change
            // notices must be raised here by hand.
            OnPropertyChanged(nameof(ModifiedAtText));
            OnPropertyChanged(nameof(StatusText));
            // The callback runs last, after the row's own state and notifications are already
            // updated.
            _setEnabled(RuleId, value);
        }
    }

    public string StatusText => IsEnabled ? "开启" : "关闭";

    public string ModifiedAtText => ModifiedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}
