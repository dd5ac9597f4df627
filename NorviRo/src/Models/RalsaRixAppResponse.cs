/*
 * A plain data holder for an app code, employee id, URL and error text, with no logic of its own.
 */
using Newtonsoft.Json;
using SQLite;
using com.ralsarix.ralsarix;

namespace com.ralsarix.ralsarix
{
    public class RalsaRixAppResponse
    {
        public string appCode { get; set; }
        public string employeeId { get; set; }
        public string url { get; set; }
        public string Error { get; set; }
    }
}
