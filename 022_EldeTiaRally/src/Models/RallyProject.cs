/*
 * Wraps a Rally project read from a REST API JSON object in read-only values. Equality and hashing
 * use only the _ref reference URL, so two instances with the same reference are equal even if
 * their other fields differ.
 */
using Rally.RestApi.Json;

namespace EldeTia.Rally.Models
{
    public class RallyProject
    {
        public long ObjectId { get; }
        public string Name { get; }
        public string Description { get; }
        public string Reference { get; }    //Rally  reference URL - not the friendly formatted projectid

        /// <summary>
        /// Copies ObjectID, Name, Description and _ref from the JSON object, and converts each
        /// dynamic value to its property's type on assignment.
        /// </summary>
        public RallyProject(DynamicJsonObject? dynamicJsonObject)
        {
            ObjectId = dynamicJsonObject["ObjectID"];
            Name = dynamicJsonObject["Name"];
            Description = dynamicJsonObject["Description"];
            Reference = dynamicJsonObject["_ref"];  //actual URL link - not the friendly projectid
        }

        public override bool Equals(object? obj)
        {
            RallyProject? n = obj as RallyProject;
            if (n == null)
                return false;
            return n.Reference == Reference;
        }

        public override int GetHashCode()
        {
            return Reference.GetHashCode();
        }
    }
}
