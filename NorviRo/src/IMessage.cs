/*
 * Declares a contract with two methods that each take message text and return nothing.
 */
namespace com.ralsarix.ralsarix
{
    public interface IMessage
    {
        void LongAlert(string message);
        void ShortAlert(string message);
    }
}
