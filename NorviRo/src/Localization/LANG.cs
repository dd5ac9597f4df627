/*
 * Short codes that alias the Español and Sinhalese Localizationlanguage values.
 */
using com.ralsarix.ralsarix;

namespace Localization
{
    public enum LANG
    {
        ES = Localizationlanguage.Español,
        SL = Localizationlanguage.Sinhalese
    }
}
