using System.ServiceModel;

namespace TwinCAT.Ads.Wcf
{
    /// <summary>
    /// Duplex TwinCAT ADS service contract
    /// </summary>
    [ServiceKnownType(typeof(AmsPort))]
    [ServiceKnownType(typeof(AmsRouterState))]
    [ServiceKnownType(typeof(AdsErrorCode))]
    [ServiceKnownType(typeof(AdsReservedIndexGroups))]
    [ServiceKnownType(typeof(AdsReservedIndexOffset))]
    [ServiceKnownType(typeof(AdsTransMode))]
    [ServiceKnownType(typeof(AdsState))]
    [ServiceKnownType(typeof(ErrorFaults.AdsErrorErrorFault))]
    [ServiceKnownType(typeof(ErrorFaults.AdsNotificationClientNotFoundErrorFault))]
    [ServiceKnownType(typeof(StateInfo))]
    [ServiceKnownType(typeof(ErrorFaults.ArgumentErrorFault))]
    [ServiceKnownType(typeof(ErrorFaults.AdsErrorFault))]
    [ServiceKnownType(typeof(ErrorFaults.UnexpectedErrorFault))]
    [ServiceContract(Namespace = "http://vendor.example/TwinCAT/Ads/Wcf/TcAdsServiceDuplex",
    SessionMode = SessionMode.Required, CallbackContract = typeof(ITcAdsServiceCallbacks))]
    internal interface ITcAdsServiceDuplex
    {
        // AdsNotificationEvent
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract()]
        void SubscribeAdsNotificationEvent(string netId, int port);

        // AdsNotificationErrorEvent
        [OperationContract()]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        void SubscribeAdsNotificationErrorEvent(string netId, int port);

        // AdsStateChangedEvent
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract()]
        void SubscribeAdsStateChangedEvent(string netId, int port);

        // AdsSymbolVersionChangedEvent
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract()]
        void SubscribeAdsSymbolVersionChangedEvent(string netId, int port);

        // AmsRouterNotificationEvent
        [OperationContract()]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        void SubscribeAmsRouterNotificationEvent(string netId, int port);

        // AddDeviceNotification
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract(Name = "AddDeviceNotification1")]
        int AddDeviceNotification(string netId, int port, string variableName, int length, AdsTransMode transMode, 
            int cycleTime, int maxDelay, object userData);

        // AddDeviceNotification
        [OperationContract(Name = "AddDeviceNotification2")]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        int AddDeviceNotification(string netId, int port, int indexGroup, int indexOffset, int length, 
            AdsTransMode transMode, int cycleTime, int maxDelay, object userData);

        // AddDeviceNotification
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [OperationContract(Name = "AddDeviceNotification3")]
        int AddDeviceNotification(string netId, int port, long indexGroup, long indexOffset, int length, 
            AdsTransMode transMode, int cycleTime, int maxDelay, object userData);

        // DeleteDeviceNotification
        [OperationContract()]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        void DeleteDeviceNotification(string netId, int port, int notificationHandle);

        // GetTimeout
        [OperationContract()]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsNotificationClientNotFoundErrorFault))]
        int GetTimeout(string netId, int port);

        // SetTimeout
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [OperationContract()]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsNotificationClientNotFoundErrorFault))]
        void SetTimeout(string netId, int port, int value);

        // Read
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [OperationContract(Name = "Read1")]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        byte[] Read(string netId, int port, string variableName, int length);

        // Read
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [OperationContract(Name = "Read2")]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        byte[] Read(string netId, int port, int indexGroup, int indexOffset, int length);

        // Read
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [OperationContract(Name = "Read3")]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        byte[] Read(string netId, int port, long indexGroup, long indexOffset, int length);

        // ReadDeviceInfo
        [OperationContract()]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        DeviceInfo ReadDeviceInfo(string netId, int port);

        // ReadState
        [OperationContract()]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        StateInfo ReadState(string netId, int port);

        // ReadWrite
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [OperationContract(Name = "ReadWrite1")]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        byte[] ReadWrite(string netId, int port, int indexGroup, int indexOffset, int rdLength, byte[] wrbuffer);

        // ReadWrite
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [OperationContract(Name = "ReadWrite2")]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        byte[] ReadWrite(string netId, int port, long indexGroup, long indexOffset, int rdLength, byte[] wrbuffer);

        // ReadWrite
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [OperationContract(Name = "ReadWrite3")]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        byte[] ReadWrite(string netId, int port, int indexGroup, int indexOffset, int rdLength, byte[] wrbuffer,
            int wrOffset, int wrLength);

        // ReadWrite
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract(Name = "ReadWrite4")]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        byte[] ReadWrite(string netId, int port, long indexGroup, long indexOffset, int rdLength, byte[] wrbuffer,
            int wrOffset, int wrLength);

        // Write
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract(Name = "Write1")]
        void Write(string netId, int port, string variableName, byte[] buffer);

        // Write
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract(Name = "Write2")]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        void Write(string netId, int port, int indexGroup, int indexOffset, byte[] buffer);

        // Write
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [OperationContract(Name = "Write3")]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        void Write(string netId, int port, long indexGroup, long indexOffset, byte[] buffer);

        // Write
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [OperationContract(Name = "Write4")]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        void Write(string netId, int port, string variableName, byte[] buffer, int offset, int length);

        // Write
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [OperationContract(Name = "Write5")]
        void Write(string netId, int port, int indexGroup, int indexOffset, byte[] buffer, int offset, int length);

        // Write
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [OperationContract(Name = "Write6")]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        void Write(string netId, int port, long indexGroup, long indexOffset, byte[] buffer, int offset, int length);

        // Write
        [OperationContract(Name = "Write7")]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        void Write(string netId, int port, int indexGroup, int indexOffset);

        // Write
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract(Name = "Write8")]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        void Write(string netId, int port, long indexGroup, long indexOffset);

        // WriteControl
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract(Name = "WriteControl1")]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        void WriteControl(string netId, int port, StateInfo stateInfo);

        // WriteControl
        [FaultContract(typeof(ErrorFaults.ArgumentErrorFault))]
        [FaultContract(typeof(ErrorFaults.AdsErrorFault))]
        [FaultContract(typeof(ErrorFaults.UnexpectedErrorFault))]
        [OperationContract(Name = "WriteControl2")]
        [FaultContract(typeof(ErrorFaults.AdsErrorErrorFault))]
        void WriteControl(string netId, int port, StateInfo stateInfo, byte[] buffer, int offset, int length);
    }
}
