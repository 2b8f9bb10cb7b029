/*
 * Immutable LiteDB document pairing a commit id with its task text. Both values are trimmed in the
 * constructor, and a null argument leaves its property null. Equality and the hash code depend on
 * Id alone, so two tasks for the same commit compare equal.
 */
using EldeTia.Common.Utils;
using LiteDB;

namespace EldeTia.Repository.Model.LiteDB
{
    public class CommitTask
    {
        [BsonId]
        public string Id { get; }

        [BsonField("Task")]
        public string Task { get; }

        /// <summary>
        /// The properties have no setters, so LiteDB has to build the object through this
        /// constructor.
        /// </summary>
        [BsonCtor]
        public CommitTask(string id, string task)
        {
            if (task != null)
            {
                Task = task.Trim();
            }

            if (id != null)
            {
                Id = id.Trim();
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (!(obj is CommitTask))
            {
                return false;
            }

            return new EqualsBuilder()
                .Append(Id, (obj as CommitTask)?.Id)
                .IsEquals();
        }

        public override int GetHashCode()
        {
            return new HashCodeBuilder()
                .Append(Id)
                .ToHashCode();
        }
    }
}
