/*
 * Lists each rule's enablement entry for the current rule set and routes toggles, saves, imports
 * and exports to RuleEnablementService. Each list item receives SetEnabled as its callback, so a
 * toggle writes to the service and then runs the owner's onChanged action. Import also reloads the
 * list and notifies the owner, while Save and Export do not call onChanged.
 */
using System;
using System.Collections.ObjectModel;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Helpers;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.ViewModels
{
    public sealed class RuleEnablementViewModel : ObservableObject
    {
        private readonly Action _onChanged;

        public ObservableCollection<RuleEnablementListItem> Rules { get; } = new();

        public RuleEnablementViewModel(Action onChanged)
        {
            _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
            Reload();
        }

        public void Reload()
        {
            // Clearing first lets Reload run repeatedly without duplicating items. Each entry's
            // RuleId is looked up in the catalog to pair the entry with its definition.
            Rules.Clear();
            foreach (var entry in RuleEnablementService.GetCurrentEntries(AuditRuleStore.Current))
            {
                RuleDefinition definition = RuleDefinitionCatalog.ById[entry.RuleId];
                Rules.Add(new RuleEnablementListItem(definition, entry, SetEnabled));
            }
        }

        public void Save()
        {
            RuleEnablementService.SaveCurrent(AuditRuleStore.Current);
        }

        public void Export(string filePath)
        {
            RuleEnablementService.Export(filePath, AuditRuleStore.Current);
        }

        public void Import(string filePath)
        {
            RuleEnablementService.Import(filePath);
            Reload();
            _onChanged();
        }

        private void SetEnabled(string ruleId, bool enabled)
        {
            RuleEnablementService.SetEnabled(ruleId, enabled);
            _onChanged();
        }
    }
}
