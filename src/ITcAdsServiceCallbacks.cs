using System;
using System.ServiceModel;

namespace TwinCAT.Ads.Wcf
{
    /// <summary>
    /// Callback contract of the duplex service. Every operation is one-way, so the service never waits for the
    /// client.
    /// </summary>
    internal interface ITcAdsServiceCallbacks
    {
        [OperationContract(IsOneWay = true)]
        void HeartBeat();

        [OperationContract(IsOneWay = true)]
        void AmsRouterNotification(string netId, int port, AmsRouterState state);

        [OperationContract(IsOneWay = true)]
        void AdsSymbolVersionChanged(string netId, int port);

        [OperationContract(IsOneWay = true)]
        void AdsStateChanged(string netId, int port, StateInfo stateInfo);

        [OperationContract(IsOneWay = true)]
        void AdsNotificationError(string netId, int port, Exception exception);

        [OperationContract(IsOneWay = true)]
        void AdsNotification(string netId, int port, byte[] data, int length, int notificationHandle, int offset,
            long timeStamp, object userData);
    }
}
