// Stand-in for the TwinCAT.Ads library: the events of TcAdsClient and the exceptions of ADS.
using System;
using System.IO;

namespace TwinCAT.Ads
{
    public delegate void AdsNotificationEventHandler(object sender, AdsNotificationEventArgs e);
    public delegate void AdsNotificationErrorEventHandler(object sender, AdsNotificationErrorEventArgs e);
    public delegate void AdsStateChangedEventHandler(object sender, AdsStateChangedEventArgs e);
    public delegate void AmsRouterNotificationEventHandler(object sender, AmsRouterNotificationEventArgs e);

    public class AdsNotificationEventArgs : EventArgs
    {
        public Stream DataStream { get; internal set; }
        public int Length { get; internal set; }
        public int Offset { get; internal set; }
        public int NotificationHandle { get; internal set; }
        /// <summary>FILETIME (UTC) of the notification.</summary>
        public long TimeStamp { get; internal set; }
        public object UserData { get; internal set; }
    }

    public class AdsNotificationErrorEventArgs : EventArgs
    {
        public AdsNotificationErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class AdsStateChangedEventArgs : EventArgs
    {
        public AdsStateChangedEventArgs(StateInfo state)
        {
            State = state;
        }

        public StateInfo State { get; private set; }
    }

    public class AmsRouterNotificationEventArgs : EventArgs
    {
        public AmsRouterNotificationEventArgs(AmsRouterState state)
        {
            State = state;
        }

        public AmsRouterState State { get; private set; }
    }

    public class AdsException : Exception
    {
        public AdsException(string message) : base(message)
        {
        }
    }

    /// <summary>An error code returned by the device.</summary>
    public class AdsErrorException : AdsException
    {
        public AdsErrorException(string message, AdsErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public AdsErrorCode ErrorCode { get; private set; }
    }
}
