/*
 * Holds one shared set of seventeen formatting prohibitions and six scope switches, and keeps them
 * in step with six per-scope settings objects (body, heading, table, chart text, header/footer,
 * text box). Setting a prohibition enables every scope and pushes the whole global set into each
 * one. Switching a scope on pushes the set into that scope only. InitializeFromMigratedScopes and
 * CopyFrom work the other way: they rebuild the global flags as the union of what the scopes
 * already hold, then push that union back out. The shared _suppressPropagation flag lets these
 * bulk paths change many properties without a push for each one.
 */
using System.Collections.Generic;
using System.Linq;

using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models
{
    /// <summary>
    /// SetEffect and SetScope rely on SetProperty from ObservableObject returning whether the value
    /// changed, so writing the same value again does no further work.
    /// </summary>
    public sealed class GlobalFormattingProhibitionSettings : ObservableObject
    {
        private bool _useGlobalRules;

        /// <summary>
        /// While true, SetEffect skips the push to all scopes and SetScope skips copying effects
        /// into the scope being enabled. It is a plain bool, not a counter, so a nested bulk method
        /// resets it to false when that method exits.
        /// </summary>
        private bool _suppressPropagation;

        /// <summary>
        /// The seventeen _disallow fields are the global effect flags. Bulk methods write them
        /// directly, which bypasses SetEffect and its per-change propagation.
        /// </summary>
        private bool _disallowBold;

        private bool _disallowItalic;

        private bool _disallowSuperscript;

        private bool _disallowSubscript;

        private bool _disallowUnderline;

        private bool _disallowCharacterBorder;

        private bool _disallowParagraphBorder;

        private bool _disallowCharacterShading;

        private bool _disallowParagraphShading;

        private bool _disallowShadow;

        private bool _disallowOutline;

        private bool _disallowEmboss;

        private bool _disallowImprint;

        private bool _disallowGlow;

        private bool _disallowReflection;

        private bool _disallowColoredText;

        private bool _disallowSpecialTextEffects;

        /// <summary>
        /// These six flags mirror each scope's IsEnabled. PropagateGlobalEffectsToAllScopes sets
        /// all of them true directly, without a per-property notification.
        /// </summary>
        private bool _applyToBody;

        private bool _applyToHeading;

        private bool _applyToTable;

        private bool _applyToChartText;

        private bool _applyToHeaderFooter;

        private bool _applyToTextBox;

        /// <summary>
        /// Setting this property has no side effects beyond the change notification. However,
        /// SetEffect and SetScope force it to true whenever they change a value.
        /// </summary>
        public bool UseGlobalRules
        {
            get { return _useGlobalRules; }
            set { SetProperty(ref _useGlobalRules, value); }
        }

        /// <summary>
        /// Each Disallow setter goes through SetEffect. On a real change it turns global rules on
        /// and, outside bulk operations, pushes the global effects to all six scopes and marks
        /// every scope as applied.
        /// </summary>
        public bool DisallowBold
        {
            get { return _disallowBold; }
            set { SetEffect(ref _disallowBold, value, scope => scope.DisallowBold = value); }
        }

        public bool DisallowItalic
        {
            get { return _disallowItalic; }
            set { SetEffect(ref _disallowItalic, value, scope => scope.DisallowItalic = value); }
        }

        public bool DisallowSuperscript
        {
            get { return _disallowSuperscript; }
            set { SetEffect(ref _disallowSuperscript, value, scope => scope.DisallowSuperscript = value); }
        }

        public bool DisallowSubscript
        {
            get { return _disallowSubscript; }
            set { SetEffect(ref _disallowSubscript, value, scope => scope.DisallowSubscript = value); }
        }

        public bool DisallowUnderline
        {
            get { return _disallowUnderline; }
            set { SetEffect(ref _disallowUnderline, value, scope => scope.DisallowUnderline = value); }
        }

        public bool DisallowCharacterBorder
        {
            get { return _disallowCharacterBorder; }
            set { SetEffect(ref _disallowCharacterBorder, value, scope => scope.DisallowCharacterBorder = value); }
        }

        public bool DisallowParagraphBorder
        {
            get { return _disallowParagraphBorder; }
            set { SetEffect(ref _disallowParagraphBorder, value, scope => scope.DisallowParagraphBorder = value); }
        }

        public bool DisallowCharacterShading
        {
            get { return _disallowCharacterShading; }
            set { SetEffect(ref _disallowCharacterShading, value, scope => scope.DisallowCharacterShading = value); }
        }

        public bool DisallowParagraphShading
        {
            get { return _disallowParagraphShading; }
            set { SetEffect(ref _disallowParagraphShading, value, scope => scope.DisallowParagraphShading = value); }
        }

        public bool DisallowShadow
        {
            get { return _disallowShadow; }
            set { SetEffect(ref _disallowShadow, value, scope => scope.DisallowShadow = value); }
        }

        public bool DisallowOutline
        {
            get { return _disallowOutline; }
            set { SetEffect(ref _disallowOutline, value, scope => scope.DisallowOutline = value); }
        }

        public bool DisallowEmboss
        {
            get { return _disallowEmboss; }
            set { SetEffect(ref _disallowEmboss, value, scope => scope.DisallowEmboss = value); }
        }

        public bool DisallowImprint
        {
            get { return _disallowImprint; }
            set { SetEffect(ref _disallowImprint, value, scope => scope.DisallowImprint = value); }
        }

        public bool DisallowGlow
        {
            get { return _disallowGlow; }
            set { SetEffect(ref _disallowGlow, value, scope => scope.DisallowGlow = value); }
        }

        public bool DisallowReflection
        {
            get { return _disallowReflection; }
            set { SetEffect(ref _disallowReflection, value, scope => scope.DisallowReflection = value); }
        }

        public bool DisallowColoredText
        {
            get { return _disallowColoredText; }
            set { SetEffect(ref _disallowColoredText, value, scope => scope.DisallowColoredText = value); }
        }

        public bool DisallowSpecialTextEffects
        {
            get { return _disallowSpecialTextEffects; }
            set { SetEffect(ref _disallowSpecialTextEffects, value, scope => scope.DisallowSpecialTextEffects = value); }
        }

        /// <summary>
        /// Each ApplyTo setter goes through SetScope with the matching scope object, so this flag
        /// and that scope's IsEnabled always change together.
        /// </summary>
        public bool ApplyToBody
        {
            get { return _applyToBody; }
            set { SetScope(ref _applyToBody, value, Body); }
        }

        public bool ApplyToHeading
        {
            get { return _applyToHeading; }
            set { SetScope(ref _applyToHeading, value, Heading); }
        }

        public bool ApplyToTable
        {
            get { return _applyToTable; }
            set { SetScope(ref _applyToTable, value, Table); }
        }

        public bool ApplyToChartText
        {
            get { return _applyToChartText; }
            set { SetScope(ref _applyToChartText, value, ChartText); }
        }

        public bool ApplyToHeaderFooter
        {
            get { return _applyToHeaderFooter; }
            set { SetScope(ref _applyToHeaderFooter, value, HeaderFooter); }
        }

        public bool ApplyToTextBox
        {
            get { return _applyToTextBox; }
            set { SetScope(ref _applyToTextBox, value, TextBox); }
        }

        /// <summary>
        /// The scope objects are getter-only and created once, so their identity never changes.
        /// CopyFrom and ResetToDefaults modify them in place instead of replacing them.
        /// </summary>
        public FormattingProhibitionScopeSettings Body { get; } = new();

        public FormattingProhibitionScopeSettings Heading { get; } = new();

        public FormattingProhibitionScopeSettings Table { get; } = new();

        public FormattingProhibitionScopeSettings ChartText { get; } = new();

        public FormattingProhibitionScopeSettings HeaderFooter { get; } = new();

        public FormattingProhibitionScopeSettings TextBox { get; } = new();

        /// <summary>
        /// Any value without its own arm falls through to the default arm. That arm covers TextBox
        /// itself as well as any undefined enum value, and both return the TextBox scope.
        /// </summary>
        public FormattingProhibitionScopeSettings GetScope(FormattingProhibitionScope scope)
        {
            return scope switch
            {
                FormattingProhibitionScope.Body => Body,
                FormattingProhibitionScope.Heading => Heading,
                FormattingProhibitionScope.Table => Table,
                FormattingProhibitionScope.ChartText => ChartText,
                FormattingProhibitionScope.HeaderFooter => HeaderFooter,
                _ => TextBox,
            };
        }

        /// <summary>
        /// Rebuilds the global view from scope settings that are already loaded. For example,
        /// suppose Body disallows bold, Table disallows italic and Heading is disabled. The global
        /// flags become bold+italic, and the final push then enables all six scopes with
        /// bold+italic. If no scope holds any effect, the early return in ApplyToAllSupportedScopes
        /// leaves the ApplyTo flags equal to each scope's IsEnabled.
        /// </summary>
        public void InitializeFromMigratedScopes()
        {
            _suppressPropagation = true;
            try
            {
                // Takes one snapshot of the scopes, so the seventeen Any checks below share a
                // single array.
                FormattingProhibitionScopeSettings[] scopes = AllScopes().ToArray();
                UseGlobalRules = true;
                // Propagation is suppressed, so these calls only mirror IsEnabled back into the
                // ApplyTo flags. No effects are copied into scopes yet, which would otherwise
                // overwrite the per-scope values still being read below.
                ApplyToBody = Body.IsEnabled;
                ApplyToHeading = Heading.IsEnabled;
                ApplyToTable = Table.IsEnabled;
                ApplyToChartText = ChartText.IsEnabled;
                ApplyToHeaderFooter = HeaderFooter.IsEnabled;
                ApplyToTextBox = TextBox.IsEnabled;
                // Each global flag becomes true if any of the six scopes has it set, whether or
                // not that scope is enabled.
                DisallowBold = scopes.Any(s => s.DisallowBold);
                DisallowItalic = scopes.Any(s => s.DisallowItalic);
                DisallowSuperscript = scopes.Any(s => s.DisallowSuperscript);
                DisallowSubscript = scopes.Any(s => s.DisallowSubscript);
                DisallowUnderline = scopes.Any(s => s.DisallowUnderline);
                DisallowCharacterBorder = scopes.Any(s => s.DisallowCharacterBorder);
                DisallowParagraphBorder = scopes.Any(s => s.DisallowParagraphBorder);
                DisallowCharacterShading = scopes.Any(s => s.DisallowCharacterShading);
                DisallowParagraphShading = scopes.Any(s => s.DisallowParagraphShading);
                DisallowShadow = scopes.Any(s => s.DisallowShadow);
                DisallowOutline = scopes.Any(s => s.DisallowOutline);
                DisallowEmboss = scopes.Any(s => s.DisallowEmboss);
                DisallowImprint = scopes.Any(s => s.DisallowImprint);
                DisallowGlow = scopes.Any(s => s.DisallowGlow);
                DisallowReflection = scopes.Any(s => s.DisallowReflection);
                DisallowColoredText = scopes.Any(s => s.DisallowColoredText);
                DisallowSpecialTextEffects = scopes.Any(s => s.DisallowSpecialTextEffects);
            }
            finally
            {
                _suppressPropagation = false;
            }

            // This runs after the suppression is lifted, because ApplyToAllSupportedScopes sets
            // and clears the flag itself.
            ApplyToAllSupportedScopes();
        }

        /// <summary>
        /// Merges every scope's effects into the global flags and then pushes the result back to
        /// all scopes. Afterwards each scope holds the union and is enabled.
        /// </summary>
        public void ApplyToAllSupportedScopes()
        {
            var supportedScopes = AllScopes().ToArray();
            // When neither the global flags nor any scope carries an effect, nothing changes.
            // UseGlobalRules is not forced on, and the ApplyTo flags stay as they are.
            if (!HasAnyGlobalEffect() && !supportedScopes.Any(HasAnyScopeEffect))
            {
                return;
            }

            _suppressPropagation = true;
            try
            {
                // These lines only OR in values, so a global flag that is already set is never
                // cleared here. The fields are written directly to avoid a SetEffect push for each
                // flag.
                _disallowBold |= supportedScopes.Any(scope => scope.DisallowBold);
                _disallowItalic |= supportedScopes.Any(scope => scope.DisallowItalic);
                _disallowSuperscript |= supportedScopes.Any(scope => scope.DisallowSuperscript);
                _disallowSubscript |= supportedScopes.Any(scope => scope.DisallowSubscript);
                _disallowUnderline |= supportedScopes.Any(scope => scope.DisallowUnderline);
                _disallowCharacterBorder |= supportedScopes.Any(scope => scope.DisallowCharacterBorder);
                _disallowParagraphBorder |= supportedScopes.Any(scope => scope.DisallowParagraphBorder);
                _disallowCharacterShading |= supportedScopes.Any(scope => scope.DisallowCharacterShading);
                _disallowParagraphShading |= supportedScopes.Any(scope => scope.DisallowParagraphShading);
                _disallowShadow |= supportedScopes.Any(scope => scope.DisallowShadow);
                _disallowOutline |= supportedScopes.Any(scope => scope.DisallowOutline);
                _disallowEmboss |= supportedScopes.Any(scope => scope.DisallowEmboss);
                _disallowImprint |= supportedScopes.Any(scope => scope.DisallowImprint);
                _disallowGlow |= supportedScopes.Any(scope => scope.DisallowGlow);
                _disallowReflection |= supportedScopes.Any(scope => scope.DisallowReflection);
                _disallowColoredText |= supportedScopes.Any(scope => scope.DisallowColoredText);
                _disallowSpecialTextEffects |= supportedScopes.Any(scope => scope.DisallowSpecialTextEffects);
                // This line writes the field directly, so no UseGlobalRules notification is raised
                // here. The single notify-all at the end covers it.
                _useGlobalRules = true;
                PropagateGlobalEffectsToAllScopes(supportedScopes);
            }
            finally
            {
                _suppressPropagation = false;
            }

            // An empty property name tells bindings that every property may have changed. This
            // covers all the field writes above that bypassed the setters.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// The source's global Disallow and ApplyTo fields are never read. The global state is
        /// rebuilt from the copied scopes, and only UseGlobalRules is taken from the source
        /// directly.
        /// </summary>
        public void CopyFrom(GlobalFormattingProhibitionSettings source)
        {
            _suppressPropagation = true;
            try
            {
                UseGlobalRules = source.UseGlobalRules;
                // Each scope's own CopyFrom is called with the matching source scope, so bound
                // references to the scope objects stay valid.
                Body.CopyFrom(source.Body);
                Heading.CopyFrom(source.Heading);
                Table.CopyFrom(source.Table);
                ChartText.CopyFrom(source.ChartText);
                HeaderFooter.CopyFrom(source.HeaderFooter);
                TextBox.CopyFrom(source.TextBox);
                // This call derives the global flags from the scopes just copied. It also clears
                // _suppressPropagation on exit, so the step below runs unsuppressed; that step
                // sets only UseGlobalRules, which never propagates.
                InitializeFromMigratedScopes();
                // InitializeFromMigratedScopes always sets UseGlobalRules to true, so the source's
                // value is restored afterwards. For example, a source with false ends up false,
                // not true.
                UseGlobalRules = source.UseGlobalRules;
            }
            finally
            {
                _suppressPropagation = false;
            }
        }

        /// <summary>
        /// Clears every scope and all global state. All global fields are written directly, so no
        /// setter side effects run, such as re-enabling scopes or forcing UseGlobalRules.
        /// </summary>
        public void ResetToDefaults()
        {
            _suppressPropagation = true;
            try
            {
                foreach (var scope in AllScopes())
                {
                    scope.Reset();
                }

                _useGlobalRules = false;
                _disallowBold = _disallowItalic = _disallowSuperscript = _disallowSubscript = _disallowUnderline = false;
                _disallowCharacterBorder = _disallowParagraphBorder = false;
                _disallowCharacterShading = _disallowParagraphShading = false;
                _disallowShadow = _disallowOutline = _disallowEmboss = _disallowImprint = false;
                _disallowGlow = _disallowReflection = _disallowColoredText = _disallowSpecialTextEffects = false;
                _applyToBody = _applyToHeading = _applyToTable = false;
                _applyToChartText = _applyToHeaderFooter = _applyToTextBox = false;
                // Raises one notify-all for the direct field writes above.
                OnPropertyChanged(string.Empty);
            }
            finally
            {
                _suppressPropagation = false;
            }
        }

        /// <summary>
        /// This is the shared setter for the seventeen effect properties. If the value did not
        /// change it does nothing; otherwise it raises that property's notification through
        /// SetProperty before any propagation.
        /// </summary>
        private void SetEffect(ref bool field, bool value, System.Action<FormattingProhibitionScopeSettings> apply)
        {
            if (!SetProperty(ref field, value))
            {
                return;
            }

            // Global rules are switched on even when propagation is suppressed. This is why the
            // bulk methods that need a different final value restore it afterwards.
            UseGlobalRules = true;
            if (_suppressPropagation)
            {
                return;
            }

            // Each change pushes the full global set, not just the changed flag, into all six
            // scopes. It then enables every scope and sets every ApplyTo flag.
            PropagateGlobalEffectsToAllScopes(AllScopes().ToArray());
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Enables each given scope and passes this object to its CopyEffectsFrom. It then sets all
        /// six ApplyTo fields true, whatever scopes were passed. Callers raise the notify-all
        /// themselves.
        /// </summary>
        private void PropagateGlobalEffectsToAllScopes(IEnumerable<FormattingProhibitionScopeSettings> scopes)
        {
            foreach (var scope in scopes)
            {
                scope.IsEnabled = true;
                scope.CopyEffectsFrom(this);
            }

            _applyToBody = _applyToHeading = _applyToTable = true;
            _applyToChartText = _applyToHeaderFooter = _applyToTextBox = true;
        }

        /// <summary>
        /// Checks only the seventeen effect fields. UseGlobalRules and the ApplyTo flags do not
        /// count.
        /// </summary>
        private bool HasAnyGlobalEffect()
        {
            return _disallowBold
                || _disallowItalic
                || _disallowSuperscript
                || _disallowSubscript
                || _disallowUnderline
                || _disallowCharacterBorder
                || _disallowParagraphBorder
                || _disallowCharacterShading
                || _disallowParagraphShading
                || _disallowShadow
                || _disallowOutline
                || _disallowEmboss
                || _disallowImprint
                || _disallowGlow
                || _disallowReflection
                || _disallowColoredText
                || _disallowSpecialTextEffects;
        }

        /// <summary>
        /// This is the per-scope counterpart of HasAnyGlobalEffect and checks the same seventeen
        /// flags. ApplyToAllSupportedScopes uses it to test whether any scope holds an effect.
        /// </summary>
        private static bool HasAnyScopeEffect(FormattingProhibitionScopeSettings scope)
        {
            return scope.DisallowBold
                || scope.DisallowItalic
                || scope.DisallowSuperscript
                || scope.DisallowSubscript
                || scope.DisallowUnderline
                || scope.DisallowCharacterBorder
                || scope.DisallowParagraphBorder
                || scope.DisallowCharacterShading
                || scope.DisallowParagraphShading
                || scope.DisallowShadow
                || scope.DisallowOutline
                || scope.DisallowEmboss
                || scope.DisallowImprint
                || scope.DisallowGlow
                || scope.DisallowReflection
                || scope.DisallowColoredText
                || scope.DisallowSpecialTextEffects;
        }

        /// <summary>
        /// This is the shared setter for the ApplyTo properties. It keeps the flag and the scope's
        /// IsEnabled equal and turns global rules on when either changes.
        /// </summary>
        private void SetScope(ref bool field, bool value, FormattingProhibitionScopeSettings scope)
        {
            if (!SetProperty(ref field, value))
            {
                return;
            }

            // Switching a scope off only disables it. Its effect flags are left as they were.
            scope.IsEnabled = value;
            UseGlobalRules = true;
            if (value && !_suppressPropagation)
            {
                scope.CopyEffectsFrom(this);
            }
        }

        /// <summary>
        /// Yields the six scopes lazily, always in the same fixed order. Callers that enumerate
        /// more than once convert the result to an array first.
        /// </summary>
        private IEnumerable<FormattingProhibitionScopeSettings> AllScopes()
        {
            yield return Body;
            yield return Heading;
            yield return Table;
            yield return ChartText;
            yield return HeaderFooter;
            yield return TextBox;
        }
    }
}
