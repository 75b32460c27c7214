using System;
using System.Windows;
using System.Windows.Data;

namespace QuateRo.UI
{
    /// <summary>
    /// Converts a width and height, or a <see cref="System.Windows.Size"/>, to a <see cref="System.Windows.Rect"/>.
    /// </summary>
    public class WidthHeightToRectConverter : IMultiValueConverter, IValueConverter
    {
        /// <summary>
        /// Converts the width and height of a rectangle to a <see cref="Rect"/>.
        /// </summary>
        /// <param name="values">The width and height of the rectangle.</param>
        /// <param name="targetType">The target type to convert to.</param>
        /// <param name="parameter">Converter parameters.</param>
        /// <param name="culture">The culture to convert to.</param>
        /// <returns>An object of type <see cref="Rect"/> with the provided width and height values, or <see langword="null"/> if there are not exactly two values.</returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null array means the binding has no values yet; returning null leaves the target
            // unset instead of throwing.
            if (values == null)
            {
                return null;
            }
            // Any other count returns null, so exactly width then height must be bound, in that
            // order.
            if (values.Length != 2)
            {
                return null;
            }
            return new Rect { Width = System.Convert.ToDouble(values[0]), Height = System.Convert.ToDouble(values[1]) };
        }
        /// <summary>
        /// Not supported.
        /// </summary>
        /// <param name="value">The rectangle.</param>
        /// <param name="targetTypes">The desired result types.</param>
        /// <param name="parameter">Converter parameters.</param>
        /// <param name="culture">The culture to convert to.</param>
        /// <returns>Never returns.</returns>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Single-value form: a Size becomes a rectangle at the origin, and anything else,
        /// including null, returns null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is Size))
            {
                return null;
            }
            return new Rect((Size)value);
        }

        /// <summary>
        /// Throwing here means this converter can only take part in one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
