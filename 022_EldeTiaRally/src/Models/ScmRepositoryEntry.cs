/*
 * Holds one source-control repository entry as a Catel ModelBase model. Its object id, name,
 * description, type and URI are registered Catel properties whose values live in the base class's
 * store, read and written through GetValue and SetValue. The Rally reference URL is a plain
 * read-only property fixed at construction.
 */
using Catel.Data;

namespace EldeTia.Rally.Models
{
    public class ScmRepositoryEntry : ModelBase
    {
        /// <summary>
        /// Each property's static PropertyData is the key that its getter and setter pass to
        /// GetValue and SetValue.
        /// </summary>
        public static readonly PropertyData ScmObjectIdProperty = RegisterProperty("ScmObjectId", typeof(long));
        public long ScmObjectId
        {
            get { return GetValue<long>(ScmObjectIdProperty); }
            set { SetValue(ScmObjectIdProperty, value); }
        }

        public static readonly PropertyData ScmNameProperty = RegisterProperty("ScmName", typeof(string));
        public string ScmName
        {
            get { return GetValue<string>(ScmNameProperty); }
            set { SetValue(ScmNameProperty, value); }
        }

        public static readonly PropertyData ScmDescriptionProperty = RegisterProperty("ScmDescription", typeof(string));
        public string ScmDescription
        {
            get { return GetValue<string>(ScmDescriptionProperty); }
            set { SetValue(ScmDescriptionProperty, value); }
        }

        public static readonly PropertyData ScmTypeProperty = RegisterProperty("ScmType", typeof(string));
        public string ScmType
        {
            get { return GetValue<string>(ScmTypeProperty); }
            set { SetValue(ScmTypeProperty, value); }
        }

        public static readonly PropertyData ScmUriProperty = RegisterProperty("ScmUri", typeof(string));
        public string ScmUri
        {
            get { return GetValue<string>(ScmUriProperty); }
            set { SetValue(ScmUriProperty, value); }
        }

        /// <summary>
        /// This property is not registered with Catel, so it is outside the model's property store
        /// and only the constructor sets it.
        /// </summary>
        public string Reference { get; }    //Rally  reference URL - not the friendly formatted projectid

        /// <summary>
        /// Only the reference is set here; the registered properties keep their initial values
        /// until they are assigned.
        /// </summary>
        public ScmRepositoryEntry(string reference)
        {
            Reference = reference;
        }
    }
}
