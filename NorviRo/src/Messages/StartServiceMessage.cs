/*
 * Empty marker type, so only its type carries meaning.
 */
namespace com.ralsarix.ralsarix.Messages
{
    public class StartServiceMessage
    {
    }
}
