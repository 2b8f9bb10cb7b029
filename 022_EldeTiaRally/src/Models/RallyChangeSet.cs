/*
 * Holds one Rally change set record. ObjectId and Name are Catel-registered properties read and
 * written through GetValue and SetValue, while Reference is supplied once through the constructor.
 */
using Catel.Data;

namespace EldeTia.Rally.Models
{
    public class RallyChangeSet : ModelBase
    {
        public static readonly PropertyData ObjectIdProperty        = RegisterProperty<long>(nameof(ObjectId));
        public static readonly PropertyData NameProperty            = RegisterProperty<string>(nameof(Name));

        public long ObjectId  
        {
            get => GetValue<long>(ObjectIdProperty);
            set => SetValue(ObjectIdProperty, value);
        }
        public string? Name
        {
            get => GetValue<string>(NameProperty)!;
            set => SetValue(NameProperty, value);
        }

        /// <summary>
        /// Get-only, so the constructor sets it once and it stays fixed for the lifetime of the
        /// object.
        /// </summary>
        public string Reference {get;}

        public RallyChangeSet(string reference)
        {
            Reference = reference;
        }
    }
}
