// Stand-in for Plugin.LocalNotification (not the real library): notifications are allowed, and each one shown is
// reported on the phone's screen.
using System.Threading.Tasks;

namespace Plugin.LocalNotification
{
    public enum NotificationCategoryType { None, Alarm }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public NotificationCategoryType CategoryType { get; set; }
    }

    public static class LocalNotificationCenter
    {
        public static NotificationService Current { get; } = new NotificationService();
    }

    public sealed class NotificationService
    {
        /// <summary>
        /// Always true in this stub, whereas the library reports and requests the device's actual
        /// notification permission.
        /// </summary>
        public Task<bool> AreNotificationsEnabled() => Task.FromResult(true);
        public Task<bool> RequestNotificationPermission() => Task.FromResult(true);

        public Task<bool> Show(NotificationRequest request)
        {
            Phone.Hardware.Report("notification: " + request.Title + " - " + request.Description);
            return Task.FromResult(true);
        }
    }
}
