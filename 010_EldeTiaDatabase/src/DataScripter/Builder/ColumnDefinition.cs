/*
 * Merges a required database column with an optional template column into one read-only view of a
 * column for script building. Name and physical type, length, precision and scale come from the
 * database column. Most other values come from the template column, and each falls back to a fixed
 * default when there is none. PrimaryKey draws on both sources. The Transient setter is the only
 * member that writes, and it writes back into the template column.
 */
using System;
using System.Linq;
using EldeTia.Database.Model;
using EldeTia.Database.Template;

namespace EldeTia.Database.DataScripter.Builder
{
    public class ColumnDefinition
    {
        /// <summary>
        /// The template column c may be null, and every template-backed getter checks for that. The
        /// database column d is read without a check by Name, EscapedName, DataType, Length,
        /// Precision, Scale and PrimaryKey.
        /// </summary>
        public ColumnDefinition(Column c, DatabaseColumn d)
        {
            _column = c;
            _dbColumn = d;
        }

        #region Properties

        public String Name
        {
            get { return _dbColumn.Name; }
        }

        /// <summary>
        /// Spaces are replaced before trimming, so leading or trailing spaces become underscores.
        /// For example, " order date" gives "_ORDER_DATE". Uppercasing uses the current culture.
        /// </summary>
        public String EscapedName
        {
            get { return _dbColumn.Name.Replace(" ", "_").ToUpper().Trim(); }
        }

        /// <summary>
        /// Null when there is no template column. Callers can then keep the database DataType.
        /// </summary>
        public String OverrideDataType
        {
            get
            {
                if (_column != null)
                {
                    return _column.DataType;
                }

                return null;
            }
        }

        /// <summary>
        /// 0 when there is no template column.
        /// </summary>
        public Int32 OverrideLength
        {
            get
            {
                if (_column != null)
                {
                    return _column.Length;
                }

                return 0;
            }
        }

        /// <summary>
        /// Precision and scale are converted to Decimal, and are 0 when there is no template
        /// column.
        /// </summary>
        public Decimal OverridePrecision
        {
            get { return (Decimal)(_column == null ? 0 : _column.Precision); }
        }

        public Decimal OverrideScale
        {
            get { return (Decimal)(_column == null ? 0 : _column.Scale); }
        }

        public String DataType
        {
            get { return _dbColumn.DataType; }
        }

        public Int32 Length
        {
            get { return _dbColumn.Length; }
        }

        public Decimal Precision
        {
            get { return (Decimal)_dbColumn.Precision; }
        }

        public Decimal Scale
        {
            get { return (Decimal)_dbColumn.Scale; }
        }

        /// <summary>
        /// The flag is true if either source marks the column as a key. A template can add a key
        /// but cannot clear one the database declares.
        /// </summary>
        public Boolean PrimaryKey
        {
            get
            {
                if (_dbColumn.PrimaryKey)
                {
                    return true;
                }
                else if (_column != null && _column.PrimaryKey)
                {
                    return true;
                }

                return false;
            }
        }

        public String Collation
        {
            get
            {
                if (_column == null)
                {
                    return String.Empty;
                }

                return _column.Collation;
            }
        }

        /// <summary>
        /// Defaults to true both when there is no template column and when the template leaves the
        /// flag unset.
        /// </summary>
        public Boolean CaseSensitive
        {
            get
            {
                if (_column == null)
                {
                    return true;
                }

                if (_column.CaseSensitive != null)
                {
                    return _column.CaseSensitive.Value;
                }

                return true;
            }
        }

        /// <summary>
        /// Only an explicit false in the template excludes the column. A missing template or an
        /// unset value keeps it included.
        /// </summary>
        public Boolean Include
        {
            get
            {
                if (_column != null)
                {
                    if (_column.Include != null)
                    {
                        return _column.Include.Value;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Three rules are checked in order. The first is any CurrentDate value. The second is a
        /// Value wrapped in percent signs with at least one character between them, so "%x%" counts
        /// but "%%" and "%" do not. The third is an Increment of 0 or more, so even 0 counts.
        /// </summary>
        public Boolean IsComputed
        {
            get
            {
                if (CurrentDate != null)
                {
                    return true;
                }
                else if ((_column != null && _column.Value != null && !String.IsNullOrEmpty(_column.Value)) &&
                         _column.Value[0] == '%' && _column.Value[_column.Value.Length - 1] == '%' &&
                         _column.Value.Length > 2)
                {
                    return true;
                }
                else if (_column != null && _column.Increment > -1)
                {
                    return true;
                }

                return false;
            }
        }

        public Boolean AlternativeKey
        {
            get
            {
                if (_column == null)
                {
                    return false;
                }
                else
                {
                    return _column.AlternativeKey;
                }
            }
        }

        public Boolean InsertExclude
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

        public Boolean UpdateExclude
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
        /// Unlike the exclude flags, this defaults to true without a template column.
        /// </summary>
        public Boolean UpdateTrigger
        {
            get
            {
                if (_column == null)
                {
                    return true;
                }

                return _column.UpdateTrigger;
            }
        }

        public String Value
        {
            get
            {
                if (_column == null)
                {
                    return null;
                }

                return _column.Value;
            }
        }

        /// <summary>
        /// -1 means no increment. This is the same threshold IsComputed tests against.
        /// </summary>
        public Int32 Increment
        {
            get
            {
                if (_column == null)
                {
                    return -1;
                }

                return _column.Increment;
            }
        }

        public String Default
        {
            get
            {
                if (_column == null)
                {
                    return null;
                }

                return _column.Default;
            }
        }

        public String CurrentDate
        {
            get
            {
                if (_column == null)
                {
                    return null;
                }

                return _column.CurrentDate;
            }
        }

        /// <summary>
        /// -1 when there is no template column.
        /// </summary>
        public Int32 SortOrder
        {
            get
            {
                if (_column == null)
                {
                    return -1;
                }

                return _column.SortOrder;
            }
        }

        public String SortDirection
        {
            get
            {
                if (_column == null)
                {
                    return String.Empty;
                }

                return _column.SortDirection;
            }
        }

        /// <summary>
        /// An explicit template value wins. When the value is unset, a non-empty Generator makes
        /// the column transient.
        /// </summary>
        public Boolean Transient
        {
            get
            {
                if (_column == null)
                {
                    return false;
                }
                else if (_column.Transient == null && String.IsNullOrEmpty(_column.Generator))
                {
                    return false;
                }
                else if (_column.Transient == null && !String.IsNullOrEmpty(_column.Generator))
                {
                    return true;
                }
                else if (_column.Transient != null)
                {
                    return _column.Transient.Value;
                }

                return false;
            }
            // Writes only when the template leaves Transient unset, storing "True" or "False"
            // through TransientString. It dereferences the template column without a null check,
            // so it requires one.
            set
            {
                if (_column.Transient == null)
                {
                    if (value == true)
                    {
                        _column.TransientString = Boolean.TrueString;
                    }
                    else
                    {
                        _column.TransientString = Boolean.FalseString;
                    }
                }
            }
        }

        public String Generator
        {
            get
            {
                if (_column != null)
                {
                    return _column.Generator;
                }

                return null;
            }
        }

        /// <summary>
        /// False when there is no template, the lookup collection is null, or the collection is
        /// empty.
        /// </summary>
        public Boolean HasLookup
        {
            get
            {
                if (_column == null || _column.Lookups == null || _column.Lookups.Count() == 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Reads the template column without null checks. Test HasLookup first.
        /// </summary>
        public Lookup[] Lookups
        {
            get { return _column.Lookups.ToArray(); }
        }

        public Boolean IsXmlColumn
        {
            get
            {
                if (_column == null || _column.XmlColumn == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Reads the template column without a null check. Test IsXmlColumn first.
        /// </summary>
        public XmlColumn XmlColumn
        {
            get { return _column.XmlColumn; }
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Optional template column. It is null when none applies.
        /// </summary>
        private Column _column;
        /// <summary>
        /// Database column. Name and physical type are always read from here.
        /// </summary>
        private DatabaseColumn _dbColumn;

        #endregion
    }
}
