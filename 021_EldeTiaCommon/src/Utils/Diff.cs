using System;

namespace EldeTia.Common.Utils
{
    /// <summary>
    /// Class representing one diff operation.
    /// </summary>
    public class Diff
    {
        /// <summary>
        /// One of: INSERT, DELETE or EQUAL.
        /// </summary>
        public Operation Operation;
        /// <summary>
        /// The text associated with this diff operation.
        /// </summary>
        public string Text;

        /// <summary>
        /// Constructor.  Initializes the diff with the provided values.
        /// </summary>
        /// <param name="operation">One of INSERT, DELETE or EQUAL.</param>
        /// <param name="text">The text being applied.</param>
        public Diff(Operation operation, string text) {
            // Construct a diff with the specified operation and text.
            this.Operation = operation;
            // The fields are public and mutable. Changing them after the Diff is placed in a
            // hashed collection changes its hash code.
            this.Text = text;
        }

        /// <summary>
        /// Display a human-readable version of this Diff.
        /// </summary>
        /// <returns>text version.</returns>
        public override string ToString() {
            // The '¶' stands in for newlines only in this display string. Text itself is
            // unchanged, and it must be non-null here.
            string prettyText = this.Text.Replace('\n', '¶');
            return "Diff(" + this.Operation + ",\"" + prettyText + "\")";
        }

        /// <summary>
        /// Is this Diff equivalent to another Diff?
        /// </summary>
        /// <param name="obj">Another Diff to compare against.</param>
        /// <returns>true or false.</returns>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            var p = obj as Diff;
            // Null or any non-Diff object compares unequal.
            if (p == null) {
                return false;
            }

            // Return true if the fields match.
            return p.Operation == this.Operation && p.Text == this.Text;
        }

        /// <summary>
        /// Is this Diff equivalent to another Diff?
        /// </summary>
        /// <param name="obj">Another Diff to compare against.</param>
        /// <returns>true or false.</returns>
        public bool Equals(Diff obj)
        {
            // If parameter is null return false.
            if (obj is null) {
                return false;
            }

            // Return true if the fields match.
            return obj.Operation == Operation && obj.Text == Text;
        }

        /// <summary>
        /// Hash code for this Diff.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetHashCode()
        {
            // Diffs that compare equal always hash equally, since both use the same two fields. A
            // null Text throws here.
            return Text.GetHashCode() ^ Operation.GetHashCode();
        }
    }
}
