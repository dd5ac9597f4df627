// Stand-in for Mono.Android's Android.Runtime.ResourceIdManager (not the real library), called by the generated
// Resource.Designer.cs files.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Does nothing: on Android it fixes up the resource ids of referenced libraries; there are none here.</summary>
        public static void UpdateIdValues() { }
    }
}
