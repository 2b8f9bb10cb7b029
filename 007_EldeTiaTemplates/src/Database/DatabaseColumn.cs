using System.ComponentModel;

namespace EldeTia.Templates.Database
{
    /// <summary>
    /// Represents a column in a database schema.
    /// </summary>
    public class DatabaseColumn : INotifyPropertyChanged
    {
        private int _length, _precision, _scale;
        private bool _primaryKey;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get { return _name; }
            // Every setter raises PropertyChanged even when the value is unchanged, and it passes
            // the name as a literal. Keep these strings in step if a property is renamed.
            set { _name = value; OnPropertyChanged("Name"); }
        }

        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public string DataType
        {
            get { return _dataType; }
            set { _dataType = value; OnPropertyChanged("DataType"); }
        }

        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        /// <value>
        /// The length.
        /// </value>
        public int Length
        {
            get { return _length; }
            set { _length = value; OnPropertyChanged("Length"); }
        }

        /// <summary>
        /// Gets or sets the precision.
        /// </summary>
        /// <value>
        /// The precision.
        /// </value>
        public int Precision
        {
            get { return _precision; }
            set { _precision = value; OnPropertyChanged("Precision"); }
        }

        /// <summary>
        /// Gets or sets the scale.
        /// </summary>
        /// <value>
        /// The scale.
        /// </value>
        public int Scale
        {
            get { return _scale; }
            set { _scale = value; OnPropertyChanged("Scale"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [primary key].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [primary key]; otherwise, <c>false</c>.
        /// </value>
        public bool PrimaryKey
        {
            get { return _primaryKey; }
            set { _primaryKey = value; OnPropertyChanged("PrimaryKey"); }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises the <see cref="E:PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // The null-conditional call makes raising the event a no-op when nobody subscribes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Name and DataType start as empty strings, the numeric fields start at 0 and PrimaryKey
        /// starts false.
        /// </summary>
        private string _name = string.Empty;
        private string _dataType = string.Empty;
    }
}
