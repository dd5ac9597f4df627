/*
 * Derives from the multi-line Editor and adds no behavior.
 */
using Xamarin.Forms;

public class CustomEntry : Editor
{
    public CustomEntry()
    {
        
    }
}
