/*
 * Gives headset failures a common base type, so callers can catch HeadsetException for every
 * headset error or catch one subclass for a specific case such as a charger being connected or no
 * user detected. Of the subclasses only ReadWriteException keeps an inner exception.
 */
using System;

namespace ValbeVel
{
    public class HeadsetException : Exception
    {
        public HeadsetException()
        {
        }

        public HeadsetException(string message) : base(message)
        {
        }
        /// <summary>
        /// Keeps the underlying cause reachable through InnerException while the message describes
        /// the headset operation that failed.
        /// </summary>
        public HeadsetException(string message, Exception innerException) :
           base(message, innerException)
        {
        }

    }

    public class StimulationStatusException : HeadsetException
    {
        public StimulationStatusException()
        {
        }

        public StimulationStatusException(string message) : base(message)
        {
        }
    }

    public class ChargerConnectedException : HeadsetException
    {
        public ChargerConnectedException()
        {
        }

        public ChargerConnectedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown by CrossHeadset reads and writes, wrapping the platform error, and by MockHeadset for
    /// an unknown characteristic.
    /// </summary>
    public class ReadWriteException : HeadsetException
    {
        public ReadWriteException(string message) : base(message)
        {
        }
        public ReadWriteException(string message, Exception innerException) :
           base(message, innerException)
        {
        }
    }

    public class NoUserDetectedException : HeadsetException
    {
        public NoUserDetectedException()
        {
        }

        public NoUserDetectedException(string message) : base(message)
        {
        }
    }

    public class InvalidCharateristicValue : HeadsetException
    {
        public InvalidCharateristicValue()
        {
        }

        public InvalidCharateristicValue(string message) : base(message)
        {
        }
    }
}
