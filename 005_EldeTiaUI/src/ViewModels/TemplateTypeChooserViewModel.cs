using System.CodeDom.Compiler;
using Catel.Data;
using Catel.MVVM;

namespace EldeTia.UI.ViewModels
{
    /// <summary>
    ///     TemplateTypeChooserViewModel.
    /// </summary>
    public class TemplateTypeChooserViewModel : ViewModelBase
    {
        /// <summary>
        /// Register the DataTemplateIsChecked property so it is known in the class.
        /// </summary>
        [GeneratedCode("Catel.Fody", "4.7.0.0")]
        public static readonly PropertyData DataTemplateIsCheckedProperty = RegisterProperty(nameof(DataTemplateIsChecked), typeof(bool), null, null, true, true);

        /// <summary>
        /// DataTemplateIsChecked.
        /// </summary>
        public bool DataTemplateIsChecked
        {
            get { return GetValue<bool>(DataTemplateIsCheckedProperty); }
            set { SetValue(DataTemplateIsCheckedProperty, value); }
        }

        /// <summary>
        /// Register the ObjectTemplateIsChecked property so it is known in the class.
        /// </summary>
        [GeneratedCode("Catel.Fody", "4.7.0.0")]
        public static readonly PropertyData ObjectTemplateIsCheckedProperty = RegisterProperty(nameof(ObjectTemplateIsChecked), typeof(bool), null, null, true, true);

        /// <summary>
        /// ObjectTemplateIsChecked.
        /// </summary>
        public bool ObjectTemplateIsChecked
        {
            get { return GetValue<bool>(ObjectTemplateIsCheckedProperty); }
            set { SetValue(ObjectTemplateIsCheckedProperty, value); }
        }

        public TemplateTypeChooserViewModel()
        {
            Title = "Select Template Type";
        }
    }
}
