/*
 * A DatePicker subclass that adds no behavior of its own.
 */
using Xamarin.Forms;

public class CustomDatePicker : DatePicker
{
    public CustomDatePicker()
    {
    }
}
