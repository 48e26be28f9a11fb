namespace ALVEZO.Update.View
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Convert a boolean to a WPF Visibility
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Convert a boolean to a WPF Visibility
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A false value maps to Hidden, not Collapsed, so the element still takes up its space
            // in the layout.
            Visibility visibility = Visibility.Hidden;
            if ((bool)value)
            {
                visibility = Visibility.Visible;
            }

            if (parameter != null)
            {
                // Passing the parameter "Reverse" inverts the result, so true then shows as
                // Hidden.
                if (parameter.Equals("Reverse"))
                {
                    if (visibility == Visibility.Visible)
                    {
                        visibility = Visibility.Hidden;
                    }
                    else
                    {
                        visibility = Visibility.Visible;
                    }
                }
            }

            return visibility;
        }

        /// <summary>
        /// Convert a WPF Visibility to a boolean
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This converter supports one-way conversion only; converting back always yields null.
            return null;
        }
    }
}
