using System.Collections.Generic;
using System.ComponentModel;

namespace EldeTia.Templates.Database
{
    /// <summary>
    /// Represents a table in a database schema.
    /// </summary>
    public class DatabaseTable : INotifyPropertyChanged
    {
        private string _tableName = string.Empty, _schema = string.Empty;
        private List<DatabaseColumn> _columns = new List<DatabaseColumn>();

        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>
        /// The name of the table.
        /// </value>
        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; OnPropertyChanged("TableName"); }
        }

        /// <summary>
        /// Gets or sets the schema the table belongs to.
        /// </summary>
        /// <value>
        /// The schema.
        /// </value>
        public string Schema
        {
            get { return _schema; }
            set { _schema = value; OnPropertyChanged("Schema"); }
        }

        /// <summary>
        /// Gets or sets the columns.
        /// </summary>
        /// <value>
        /// The columns.
        /// </value>
        public List<DatabaseColumn> Columns
        {
            get { return _columns; }
            // Only replacing the whole list raises PropertyChanged. Adding or removing columns in
            // the existing list raises nothing.
            set { _columns = value; OnPropertyChanged("Columns"); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseTable"/> class.
        /// </summary>
        public DatabaseTable()
        { 
            // Goes through the property, so the list from the field initializer is replaced and
            // PropertyChanged fires, though no handler can be attached yet at this point.
            Columns = new List<DatabaseColumn>();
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
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
