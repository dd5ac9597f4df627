/*
 * Adds one set of translations under its key, and reports any failure with that key appended.
 */
using System.Collections.Generic;

namespace Localization
{
    public class AppLogic
    {
        public static void AddToLocalizationData(Dictionary<string, Dictionary<int, string>> localizationData, string key, Dictionary<int, string> dict)
        {
            try
            {
                localizationData.Add(key, dict);
            }
            catch (System.Exception e)
            {
                // A duplicate key gives the Add message followed by, e.g., " Key: Punch". The new
                // exception has no inner exception, so the original type is lost.
                throw new System.Exception(e.Message + " Key: " + key);
            }
        }
    }
}
