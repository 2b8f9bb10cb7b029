/*
 * Describes one package source as a Catel model: a name, a source location and a tags filter. Each
 * property is stored through GetValue/SetValue, so edits raise change notifications on this
 * instance. The settings model keeps these in its PackageSources array.
 */
using Catel.Data;

namespace EldeTia.UI.Models
{
    public class PackageSource : ModelBase
    {
        public static readonly PropertyData NameProperty =
            RegisterProperty(nameof(Name), typeof(string));

        public string Name
        {
            get => GetValue<string>(NameProperty);
            set => SetValue(NameProperty, value);
        }

        public static readonly PropertyData SourceProperty =
            RegisterProperty(nameof(Source), typeof(string));

        public string Source
        {
            get => GetValue<string>(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public static readonly PropertyData TagsFilterProperty = 
            RegisterProperty(nameof(TagsFilter), typeof(string));

        public string TagsFilter
        {
            get => GetValue<string>(TagsFilterProperty);
            set => SetValue(TagsFilterProperty, value);
        }
    }
}
