using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    /// <summary>
    /// Represents a temporary table.
    /// </summary>
    public class TempTable
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [XmlAttribute(AttributeName = "Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the columns.
        /// </summary>
        /// <value>
        /// The columns.
        /// </value>
        [XmlElement(ElementName = "Column")]
        public List<Column> Columns
        {
            get { return _columns; }
            set { _columns = value; }
        }

        /// <summary>
        /// Adds the column.
        /// </summary>
        /// <param name="column">The column.</param>
        public void AddColumn(Column column)
        {
            // A null name is stored under the empty key, so two unnamed columns count as
            // duplicates and only the first one is kept.
            string colName = column.Name ?? string.Empty;
            if (!_columnDictionary.ContainsKey(colName))
            {
                _columns.Add(column);
                _columnDictionary.Add(colName, column);
            }
        }

        /// <summary>
        /// Gets the column.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public Column GetColumn(string name)
        {
            Column? column;

            // lazy loading
            if (_columns.Count() != _columnDictionary.Count())
            {
                // Columns set through the Columns setter skip AddColumn, so the dictionary is
                // filled from the list whenever the two counts differ. A name already in the
                // dictionary keeps its existing entry.
                foreach (var c in _columns)
                {
                    string key = c.Name ?? string.Empty;
                    if (!_columnDictionary.ContainsKey(key))
                    {
                        _columnDictionary.Add(key, c);
                    }
                }
            }

            if (_columnDictionary.TryGetValue(name, out column))
            {
                return column;
            }

            // lazy loading of columns:
            // check to see if the column exists
            // we need to track what columns ship from the application
            column = new Column();
            // An unknown name gets a placeholder column that is added only to the dictionary, not
            // to Columns, so it is never serialized. Later calls with the same name return that
            // same instance.
            column.Name = name;
            _columnDictionary.Add(name, column);
            return column;
        }

        private string _name = string.Empty;

        private List<Column> _columns = new List<Column>();

        private Dictionary<string, Column> _columnDictionary = new Dictionary<string, Column>();

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }


            // Equality and the hash code use only Name, so two tables with the same name but
            // different columns are equal.
            return Tuple.Create(Name).Equals(Tuple.Create(((TempTable)obj).Name));
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            return Tuple.Create(Name).GetHashCode();
        }

    }
}
