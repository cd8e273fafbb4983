/*
 * Converts an arbitrary value to the output type TOutput.
 */
namespace QuareFen
{
    public interface IValueConverter<TOutput>
    {
        TOutput Convert(object value);
    }
}
