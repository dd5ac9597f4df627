/*
 * Holds the outcome of an attendance in/out post: error and message text, updated user data, and a
 * retry flag that starts as true.
 */
using com.ralsarix.ralsarix;
using Newtonsoft.Json;

namespace com.ralsarix.ralsarix
{
    public class PostAttendanceInOutResponse
    {
        public string Error { get; set; }
        public string Message { get; set; }
        public ValidateURLResponse validateURLResponse { get; set; }
        public bool retryPostAttendance { get; set; } = true;
    }
}
