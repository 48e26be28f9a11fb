namespace ALVEZO.Update.View
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// Convert between an embedded resource path and the ComboBoxItem that lists it
    /// </summary>
    public class EmbeddedResourceToComboBoxItemConverter : IValueConverter
    {
        /// <summary>
        /// The items are not reachable from here, so the selection starts empty
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        /// <summary>
        /// Convert the selected item to its resource name less the leading assembly name, e.g. ".Certificate.Device1.key.encrypted"
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ComboBoxItem item = value as ComboBoxItem;
            if (item == null)
            {
                return null;
            }

            string resourceName = item.Tag as string;
            string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            return resourceName.StartsWith(assemblyName) ? resourceName.Substring(assemblyName.Length) : resourceName;
        }
    }
}
