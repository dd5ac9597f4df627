// Stand-in for Plugin.BreachDetector (not the real library): the phone is an ordinary one, neither rooted nor virtual.
namespace Plugin.BreachDetector
{
    public static class CrossBreachDetector
    {
        public static BreachDetector Current { get; } = new BreachDetector();
    }

    public sealed class BreachDetector
    {
        /// <summary>
        /// Fixed false here, unlike the real plugin, which checks the device.
        /// </summary>
        public bool? IsRooted() => false;
        public bool? IsRunningOnVirtualDevice() => false;
    }
}
