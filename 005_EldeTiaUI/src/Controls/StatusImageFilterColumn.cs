/*
 * Shows status strings in the filter list of a Telerik grid image column, each one as a horizontal
 * panel with a 16x16 icon and a label. The icon URI comes from the column's DataMemberBinding
 * converter and the text from StatusToChangeConverter.GetStatusText. The six known strings each
 * get one panel, built on first use and cached in the instance. Null and values that are not
 * strings fall back to the cached "Unknown" panel.
 */
namespace EldeTia.UI.Controls
{
    using System;
    using System.Globalization;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;

    using EldeTia.UI.Converters;

    using Telerik.Windows.Controls;

    public class StatusImageFilterColumn : GridViewImageColumn
    {
        /// <summary>
        /// Cache with one panel per status, owned by this instance of the column.
        /// </summary>
        private Panel _cPanel;
        private Panel _dPanel;
        private Panel _nPanel;
        private Panel _uPanel;
        private Panel _xPanel;
        private Panel _lPanel;

        private Panel BuildPanel(string value)
        {
            var panel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };

            // The converter receives the raw status string and must return a Uri. Any other result
            // leaves the image empty but still 16x16.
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
            label.Content = StatusToChangeConverter.GetStatusText(value);

            panel.Children.Add(label);

            return panel;
        }

        protected override Func<object, object> FilteringDisplayFunc => ConvertStatusToImage;

        public object ConvertStatusToImage(object status)
        {
            // Matching on the string is exact and case-sensitive, so "clean" goes to the default
            // branch rather than to "Clean".
            if (status != null && status is string)
            {
                switch((string)status)
                {
                    case "Clean":
                        // The first "Clean" builds _cPanel, and every later "Clean" returns that
                        // same object.
                        if (_cPanel == null)
                        {
                            _cPanel = BuildPanel((string)status);
                        }

                        return _cPanel;


                    case "Dirty":
                        if (_dPanel == null)
                        {
                            _dPanel = BuildPanel((string)status);
                        }

                        return _dPanel;

                    case "NotFound":
                        if (_nPanel == null)
                        {
                            _nPanel = BuildPanel((string)status);
                        }

                        return _nPanel;

                    case "Unknown":
                        if (_uPanel == null)
                        {
                            _uPanel = BuildPanel((string)status);
                        }

                        return _uPanel;

                    case "Conflict":
                        if (_xPanel == null)
                        {
                            _xPanel = BuildPanel((string)status);
                        }

                        return _xPanel;

                    case "NotLatest":
                        if (_lPanel == null)
                        {
                            _lPanel = BuildPanel((string)status);
                        }

                        return _lPanel;
                    // Any other string gets its own panel showing the "Unknown" status.
                    default:
                        return BuildPanel("Unknown");

                }
            }

            // Null and values that are not strings share _uPanel with the "Unknown" case, so
            // passing "Unknown" or passing null returns the same panel.
            if( _uPanel == null)
            {
                _uPanel = BuildPanel("Unknown");
            }
            return _uPanel;
        }
    }
}
