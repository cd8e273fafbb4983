using System;

namespace QuareFen
{
    /// <summary>
    /// Provides utility methods for converting values from one type to another, 
    /// with optional support for custom conversion logic via an <see cref="IValueConverter{TOutput}"/>.
    /// </summary>
    public static class ValueConvert
    {
        /// <summary>
        /// Attempts to convert the specified <paramref name="inputValue"/> to the target type <typeparamref name="TOutput"/> 
        /// using a custom <paramref name="valueConverter"/>. The conversion result is stored in <paramref name="value"/>.
        /// If the conversion fails, <paramref name="value"/> will be set to the default value of <typeparamref name="TOutput"/>.
        /// </summary>
        /// <typeparam name="TInput">The type of the value to convert.</typeparam>
        /// <typeparam name="TOutput">The target type to which the value will be converted.</typeparam>
        /// <param name="inputValue">The value to convert.</param>
        /// <param name="valueConverter">
        /// A custom <see cref="IValueConverter{TOutput}"/> implementation used for conversion.
        /// If <c>null</c>, the method defaults to using <see cref="Convert.ChangeType(object, Type)"/>.
        /// </param>
        /// <param name="value">
        /// When this method returns, contains the converted value of type <typeparamref name="TOutput"/> if the conversion succeeded; 
        /// otherwise, contains the default value of <typeparamref name="TOutput"/>. 
        /// This parameter is passed uninitialized.
        /// </param>
        /// <returns>
        /// <c>true</c> if the conversion succeeded; otherwise, <c>false</c>.
        /// </returns>
        public static bool TryConvert<TInput, TOutput>(TInput inputValue, IValueConverter<TOutput> valueConverter, out TOutput value)
        {
            // Assigned first so the out parameter holds default on every failure path.
            value = default;

            // ChangeType needs IConvertible input and uses the current culture: "12" to int gives
            // 12, while "abc" throws FormatException and so returns false. A null input gives null
            // for reference types but throws for value types.
            try
            {
                // Use the custom valueConverter if it is provided
                if (valueConverter != null)
                {
                    // Whatever the converter throws is caught below and reported as false.
                    value = valueConverter.Convert(inputValue);
                }
                else
                {
                    // Fallback to the default conversion using Convert.ChangeType
                    value = (TOutput)Convert.ChangeType(inputValue, typeof(TOutput));
                }
                return true; // Conversion successful
            }
            catch (Exception)
            {
                // Every exception type counts as a failed conversion, not only format errors.
                return false; // Conversion failed
            }
        }

        /// <summary>
        /// Attempts to convert the specified <paramref name="inputValue"/> to the target type <typeparamref name="TOutput"/>.
        /// The conversion result is stored in <paramref name="value"/>. If the conversion fails, 
        /// <paramref name="value"/> will be set to the default value of <typeparamref name="TOutput"/>.
        /// </summary>
        /// <typeparam name="TInput">The type of the value to convert.</typeparam>
        /// <typeparam name="TOutput">The target type to which the value will be converted.</typeparam>
        /// <param name="inputValue">The value to convert.</param>
        /// <param name="value">
        /// When this method returns, contains the converted value of type <typeparamref name="TOutput"/> if the conversion succeeded; 
        /// otherwise, contains the default value of <typeparamref name="TOutput"/>. 
        /// This parameter is passed uninitialized.
        /// </param>
        /// <returns>
        /// <c>true</c> if the conversion succeeded; otherwise, <c>false</c>.
        /// </returns>
        public static bool TryConvert<TInput, TOutput>(TInput inputValue, out TOutput value)
        {
            // The null converter selects the Convert.ChangeType path.
            return TryConvert(inputValue, null, out value);
        }
    }
}
