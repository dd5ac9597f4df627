/*
 * Interfaces for platform-specific code: one for device and settings queries, such as location,
 * GPS and tokens, and one for starting and stopping a service.
 */
namespace com.ralsarix.ralsarix
{
	public interface IIsDeveloperMode        
    {
        
		bool isDeveloperMode();   
		
		
		bool IsMobileDataUsageDisabled();

        bool IsGSPEnabled();
        void GetLocation();

        bool IsLocationEnabled();
        string Manufacturer();

        string GetFirebaseToken();

        bool IsBackgroundRefreshEnabled();

    }

    public interface IAndroidService
    {
        void StartService();
        void StopService();
    }
}
