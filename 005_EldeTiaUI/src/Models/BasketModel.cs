/*
 * Wraps one basket's Id, Title and items in a Catel model, so UI bindings see property changes and
 * collection changes. Items live in a FastObservableCollection created by the constructor.
 * Contains is the membership test over that collection.
 */
using Catel.Collections;
using Catel.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EldeTia.UI.Models
{
    public class BasketModel : ModelBase
    {
        public static readonly PropertyData BasketCollectionProperty =
            RegisterProperty(nameof(BasketCollection), typeof(FastObservableCollection<BasketItem>));

        public FastObservableCollection<BasketItem> BasketCollection
        {
            get => GetValue<FastObservableCollection<BasketItem>>(BasketCollectionProperty);
            set => SetValue(BasketCollectionProperty, value);
        }

        public static readonly PropertyData IdProperty =
            RegisterProperty(nameof(Id), typeof(string));

        public string Id
        {
            get => GetValue<string>(IdProperty);
            set => SetValue(IdProperty, value);
        }

        public static readonly PropertyData TitleProperty =
            RegisterProperty(nameof(Title), typeof(string));

        public string Title
        {
            get => GetValue<string>(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public BasketModel()
        {
            // Ensures the collection is never null for Contains or bindings, unless a caller later
            // assigns null.
            this.BasketCollection = new FastObservableCollection<BasketItem>();
        }

        /// <summary>
        /// Returns false without scanning when either argument is null, empty or whitespace.
        /// Otherwise it matches with ordinal, case-sensitive string equality, so "Tables" does not
        /// match an item whose category is "tables".
        /// </summary>
        public bool Contains(string category, string filename)
        {
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(filename))
            {
                return false;
            }
            return this.BasketCollection.Any(b => b.Category.Equals(category) && b.FileName.Equals(filename));
        }
    }
}
