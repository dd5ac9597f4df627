/*
 * Carries an Exception object as the payload of a location error.
 */
using System;

namespace com.ralsarix.ralsarix.Messages
{

    public class LocationErrorMessage
    {
        public Exception Exception { get; set; }
    }
}
