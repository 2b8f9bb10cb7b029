/*
 * Shows log severities in the filter list of a Telerik grid image column, each LogEvent value as a
 * 16x16 icon beside a text label. The icon URI comes from the column's own DataMemberBinding
 * converter, so the column needs a binding whose converter turns a LogEvent into a Uri. Panels are
 * built the first time a severity is requested and kept in the instance fields, so later requests
 * for that severity return the same panel object.
 */
namespace EldeTia.UI.Controls
{
    using System;
    using System.Globalization;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;

    using Catel.Logging;

    using Telerik.Windows.Controls;

    public class LogEntryImageFilterColumn : GridViewImageColumn
    {
        /// <summary>
        /// These panels belong to each instance of this column. Each instance builds its
        /// panels with its own converter.
        /// </summary>
        private Panel _errorPanel;
        private Panel _warningPanel;
        private Panel _informationPanel;
        private Panel _debugPanel;

        /// <summary>
        /// Build a panel to display an icon and text.
        /// </summary>
        /// <param name="value">The value.</param>
        private Panel BuildPanel(Catel.Logging.LogEvent value)
        {
            var panel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };

            // The converter is asked for a Uri, using the binding's ConverterParameter and the
            // current culture. A result that is not a Uri leaves the image without a source, but
            // it still takes up 16x16.
            var uri = DataMemberBinding.Converter.Convert(value, typeof(Uri), this.DataMemberBinding.ConverterParameter, CultureInfo.CurrentCulture) as Uri;
            var image = new Image();
            if (uri != null)
            {
                image.Source = new BitmapImage(uri);
            }

            image.Width = 16;
            image.Height = 16;

            panel.Children.Add(image);

            var label = new Label();
            // Info is labelled "Information", and any LogEvent value outside the four listed gets
            // an empty label.
            switch (value)
            {
                case LogEvent.Debug:
                    label.Content = "Debug";
                    break;
                case LogEvent.Info:
                    label.Content = "Information";
                    break;
                case LogEvent.Warning:
                    label.Content = "Warning";
                    break;
                case LogEvent.Error:
                    label.Content = "Error";
                    break;
                default:
                    label.Content = string.Empty;
                    break;
            }

            panel.Children.Add(label);

            return panel;
        }

        /// <summary>
        /// Gets the FilteringDisplayFunc.
        /// </summary>
        /// <value>The display function.</value>
        /// <returns>
        /// The <see cref="T:System.Func`2" />.
        /// </returns>
        protected override Func<object, object> FilteringDisplayFunc => ConvertStatusToImage;

        /// <summary>
        /// Converts the status to image.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>Returns an object.</returns>
        public object ConvertStatusToImage(object obj)
        {
            // Null, anything that is not a LogEvent, and LogEvent values other than the four
            // handled here all yield null.
            if (obj != null && obj is LogEvent status)
            {
                switch (status)
                {
                    case LogEvent.Error:
                        // The first Error value builds the panel, and each later Error value
                        // returns that same panel.
                        if (_errorPanel == null)
                        {
                            _errorPanel = BuildPanel(status);
                        }

                        return _errorPanel;

                    case LogEvent.Warning:
                        if (_warningPanel == null)
                        {
                            _warningPanel = BuildPanel(status);
                        }

                        return _warningPanel;

                    case LogEvent.Info:
                        if (_informationPanel == null)
                        {
                            _informationPanel = BuildPanel(status);
                        }

                        return _informationPanel;

                    case LogEvent.Debug:
                        if (_debugPanel == null)
                        {
                            _debugPanel = BuildPanel(status);
                        }

                        return _debugPanel;

                    default:
                        break;
                }
            }

            return null;
        }
    }
}
