/*
 * A class with no members, so its instances carry no data.
 */
namespace com.ralsarix.ralsarix
{
    public class TaskItem
    {
    }
}
