using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using EldeTia.Templates.Model;
using XmlColumn = EldeTia.Templates.Model.XmlColumn;

namespace EldeTia.Templates.Database
{
    /// <summary>
    /// Represents a database column.
    /// </summary>
    public class ColumnDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnDefinition"/> class.
        /// </summary>
        /// <param name="xmlColumn">The column from our xml config.</param>
        public ColumnDefinition(Model.Column? xmlColumn, DatabaseColumn databaseColumn)
        {
            // Pairs the optional template column with the schema column. Schema facts come from
            // the database column, while Override values and behaviour flags come from the
            // template column, each with a fallback when there is none.
            _column = xmlColumn;
            _databaseColumn = databaseColumn;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get
            {
                return _databaseColumn.Name;
            }
        }
        /// <summary>
        /// Gets the name of the escaped.
        /// </summary>
        /// <value>
        /// The name of the escaped.
        /// </value>
        public string EscapedName
        {
            get
            {
                // Spaces become underscores before upper-casing, e.g. "first name" gives
                // "FIRST_NAME". Because Trim runs after the replace, leading and trailing spaces
                // are already underscores and stay.
                return _databaseColumn.Name.Replace(" ", "_").ToUpper().Trim();
            }
        }

        /// <summary>
        /// Gets the type of the model data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public string? OverrideDataType
        {
            get
            {
                return _column?.DataType;
            }
        }

        /// <summary>
        /// Gets the length of the model forced column
        /// </summary>
        /// <value>
        /// The length.
        /// </value>
        public int OverrideLength
        {
            get
            {
                // 0 when there is no template column.
                return _column?.Length ?? 0;
            }
        }

        /// <summary>
        /// Gets the model precision.
        /// </summary>
        /// <value>
        /// The precision.
        /// </value>
        public decimal OverridePrecision
        {
            get
            {
                // Precision and scale overrides likewise fall back to 0 without a template column.
                return _column?.Precision ?? 0;
            }
        }

        /// <summary>
        /// Gets the scale.
        /// </summary>
        /// <value>
        /// The scale.
        /// </value>
        public decimal OverrideScale
        {
            get
            {
                return _column?.Scale ?? 0;
            }
        }

        /// <summary>
        /// Gets the type of the database data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public string DataType
        {
            get
            {
                return _databaseColumn.DataType;
            }
        }

        /// <summary>
        /// Gets the length of the database column
        /// </summary>
        /// <value>
        /// The length.
        /// </value>
        public int Length
        {
            get
            {
                return _databaseColumn.Length;
            }
        }

        /// <summary>
        /// Gets the database precision.
        /// </summary>
        /// <value>
        /// The precision.
        /// </value>
        public decimal Precision
        {
            get
            {
                return _databaseColumn.Precision;
            }
        }

        /// <summary>
        /// Gets the scale.
        /// </summary>
        /// <value>
        /// The scale.
        /// </value>
        public decimal Scale
        {
            get
            {
                return _databaseColumn.Scale;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is primary key.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is primary key; otherwise, <c>false</c>.
        /// </value>
        public bool PrimaryKey
        {
            get
            {
                // A key if either the database or the template says so. The template can add a
                // primary key but cannot remove one.
                if (_databaseColumn.PrimaryKey)
                {
                    return true;
                }
                return _column != null && _column.PrimaryKey;
            }
        }

        /// <summary>
        /// Gets the column collation e.g Latin1_General_CI_AS.
        /// </summary>
        /// <remarks>May not be implemented or be derived in some circumstances.</remarks>
        public string Collation
        {
            get
            {
                return _column != null ? _column.Collation : string.Empty;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ColumnDefinition"/> is case sensitive.
        /// </summary>
        public bool CaseSensitive
        {
            get
            {
                // Case-sensitive unless a template column explicitly sets CaseSensitive to false.
                return _column == null || _column.CaseSensitive.GetValueOrDefault(true);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance should be included in the actual SQL INSERT and SELECT statement.
        /// </summary>
        public bool Include
        {
            get
            {
                // Included unless the template explicitly sets Include to false. A missing column
                // or unset value means true.
                return _column != null && _column.Include.HasValue ? _column.Include.Value : true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is computed. 
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is computed; otherwise, <c>false</c>.
        /// </value>
        public bool IsComputed
        {
            get
            {
                // Computed when any of these hold: a CurrentDate is set, Value is a %token% longer
                // than two characters ("%USER%" counts, "%%" does not), or Increment is 0 or more.
                if (CurrentDate != null)
                {
                    return true;
                }
                if (_column != null && !string.IsNullOrEmpty(_column.Value) && _column.Value.StartsWith("%", System.StringComparison.InvariantCulture) && _column.Value.EndsWith("%", System.StringComparison.InvariantCulture) && _column.Value.Length > 2)
                {
                    return true;
                }

                if (_column != null && _column.Increment > -1)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this ColumnDefinition is alternative key.
        /// Display only reasons.
        /// </summary>
        /// <value>
        ///   <c>true</c> if alternative key; otherwise, <c>false</c>.
        /// </value>
        public bool AlternativeKey
        {
            get
            {
                if (_column == null)
                {
                    return false;
                }
                return _column.AlternativeKey;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is insert exclude.
        /// </summary>
        /// <value>
        /// <c>true</c> if insert exclude; otherwise, <c>false</c>.
        /// </value>
        public bool InsertExclude
        {
            get
            {
                if (_column == null)
                {
                    return false;
                }
                return _column.InsertExclude;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is update exclude.
        /// </summary>
        /// <value>
        /// <c>true</c> if update exclude; otherwise, <c>false</c>.
        /// </value>
        public bool UpdateExclude
        {
            get
            {
                if (_column == null)
                {
                    return false;
                }
                return _column.UpdateExclude;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is an expected trigger update.
        /// </summary>
        /// <value>
        /// <c>true</c> if update trigger; otherwise, <c>false</c>.
        /// </value>
        public bool UpdateTrigger
        {
            get
            {
                if (_column == null)
                {
                    // Without a template column a trigger update is expected, unlike InsertExclude
                    // and UpdateExclude, which default to false.
                    return true;
                }
                return _column.UpdateTrigger;
            }
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value to insert inside these tables.
        /// </value>
        public string? Value
        {
            get
            {
                return _column?.Value;
            }
        }

        /// <summary>
        /// Gets the increment.
        /// </summary>
        /// <value>
        /// The increment.
        /// </value>
        public int Increment
        {
            get
            {
                if (_column == null)
                {
                    // -1 means no increment, which keeps IsComputed false for columns without a
                    // template entry.
                    return -1;
                }
                return _column.Increment;
            }
        }

        /// <summary>
        /// Gets the default.
        /// </summary>
        /// <value>
        /// A sql fragment to insert or use to seed the field.
        /// </value>
        public string? Default
        {
            get
            {
                return _column?.Default;
            }
        }

        /// <summary>
        /// Gets the current date.
        /// </summary>
        /// <value>
        /// The current date.
        /// </value>
        public string? CurrentDate
        {
            get
            {
                return _column?.CurrentDate;
            }
        }

        /// <summary>
        /// Gets the order.
        /// </summary>
        /// <value>
        /// The order.
        /// </value>
        public int SortOrder
        {
            get
            {
                if (_column == null)
                {
                    // -1 when there is no template column.
                    return -1;
                }
                return _column.SortOrder;
            }
        }

        /// <summary>
        /// Gets the direction.
        /// </summary>
        /// <value>
        /// The direction.
        /// </value>
        public string SortDirection
        {
            get
            {
                return _column != null ? _column.SortDirection : string.Empty;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ColumnDefinition"/> is transient.
        /// </summary>
        /// <value>
        ///   <c>true</c> if transient; otherwise, <c>false</c>.
        /// </value>
        public bool Transient
        {
            get
            {
                // When Transient is unset, a column with a non-empty Generator counts as
                // transient. An explicit value takes precedence.
                return _column != null && (_column.Transient == null ? !string.IsNullOrEmpty(_column.Generator) : _column.Transient.GetValueOrDefault());
            }
            set 
            {
                // only set if transient is not explicitly set
                if(_column != null && _column.Transient == null)
                {
                    // Writes through TransientString, so from then on the getter returns the
                    // stored value instead of deriving it from Generator. Without a template
                    // column the assignment is dropped.
                    if (value)
                    {
                        _column.TransientString = bool.TrueString;
                    }
                    else
                    {
                        _column.TransientString = bool.FalseString;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the generator.
        /// </summary>
        /// <value>
        /// The generator.
        /// </value>
        public string? Generator
        {
            get
            {
                return _column?.Generator;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has lookup.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has lookup; otherwise, <c>false</c>.
        /// </value>
        public bool HasLookup
        {
            get
            {
                return _column != null && _column.Lookups.Any();
            }
        }

        /// <summary>
        /// Gets the lookups.
        /// </summary>
        /// <value>
        /// The lookups.
        /// </value>
        public Lookup[] Lookups
        {
            get
            {

                // Builds a new array on each call and never returns null.
                return (_column == null ? null : _column.Lookups.ToArray()) ?? Array.Empty<Lookup>();
            }
        }

        /// <summary>
        /// Determines whether [is XML column].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is XML column]; otherwise, <c>false</c>.
        /// </returns>
        [MemberNotNullWhen(true, nameof(XmlColumn))]
        public bool IsXmlColumn
        {
            // MemberNotNullWhen lets callers use XmlColumn without a null check once this returns
            // true.
            get { return XmlColumn != null; }
        }

        /// <summary>
        /// Gets the XML column.
        /// </summary>
        /// <value>
        /// The XML column.
        /// </value>
        public XmlColumn? XmlColumn { get { return _column?.XmlColumn; } }

        private readonly Model.Column? _column;
        private readonly DatabaseColumn _databaseColumn;
    }
}
