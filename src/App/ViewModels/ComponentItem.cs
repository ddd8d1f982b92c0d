/*
 * Represents one selectable component in the setup wizard, pairing a product with its packaged
 * component, its byte length and any installed copy. Toggling IsSelected re-announces the status
 * texts and then calls the owner's callback. The status compares the installed and packaged
 * versions, numerically where both parse.
 */
using SuiteSetup.App.Mvvm;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Localization;
using SuiteSetup.Core.Packaging;

namespace SuiteSetup.App.ViewModels
{
    public sealed class ComponentItem : ViewModelBase
    {
        private readonly System.Action _changed;
        private bool _isSelected;

        public ComponentItem(SuiteProduct product, PackComponent pack, long length,
            InstalledComponent installed, bool selected, System.Action changed)
        {
            Product = product;
            Pack = pack;
            Length = length;
            Installed = installed;
            // Assigned to the field rather than the property, so building the item neither raises
            // change events nor calls the callback.
            _isSelected = selected;
            _changed = changed;
        }

        public SuiteProduct Product { get; }
        public PackComponent Pack { get; }
        public long Length { get; }
        public InstalledComponent Installed { get; }

        public string Title => Product.DisplayName;
        public string Description => Loc.T(Product.DescriptionKey);
        public string DetailText => Loc.F("component.detail", Pack.Version, Loc.FormatSize(Length));
        public string AutomationId => "Component_" + Product.Id;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                {
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(IsStatusWarning));
                    // Runs after the status notifications. The callback must be non-null, because
                    // invoking a null delegate throws NullReferenceException on the first change.
                    _changed();
                }
            }
        }

        public string StatusText
        {
            get
            {
                if (Installed == null)
                    return IsSelected ? Loc.T("component.status.new") : string.Empty;
                if (!IsSelected)
                    return Loc.F("component.status.remove", Installed.Version);
                // Example: installed 1.9 against packaged 1.13.1 compares as negative, so the text
                // offers an upgrade. Equal versions mean a reinstall.
                var cmp = Compare(Installed.Version, Pack.Version);
                if (cmp < 0) return Loc.F("component.status.upgrade", Installed.Version, Pack.Version);
                if (cmp > 0) return Loc.F("component.status.downgrade", Installed.Version, Pack.Version);
                return Loc.F("component.status.reinstall", Installed.Version);
            }
        }

        /// <summary>
        /// True only for rows that remove an installed component or replace it with an older
        /// version.
        /// </summary>
        public bool IsStatusWarning => Installed != null && (!IsSelected || Compare(Installed.Version, Pack.Version) > 0);

        internal static int Compare(string a, string b)
        {
            // Versioni come stringhe (es. "1.13.1"): confronto numerico, ordinale solo se non interpretabili.
            if (!System.Version.TryParse(a, out var left) || !System.Version.TryParse(b, out var right))
                return string.CompareOrdinal(a, b);
            // Reached only when both strings parse. A single-part string such as "1" fails
            // TryParse and falls back to ordinal order, where "1.9" sorts after "1.13.1".
            return left.CompareTo(right);
        }
    }
}
