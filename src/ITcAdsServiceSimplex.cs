/*
 * Declares the WCF contract for a stateless request/response service that carries ADS reads,
 * writes, read-writes, device-info queries, state queries and control writes, each aimed at a
 * target given by a net id and port on every call. Because SessionMode is NotAllowed, no
 * per-client state survives between calls, so each operation carries its full addressing. The C#
 * overloads share method names, so each gets a distinct OperationContract Name to keep the
 * service's operation names unique. Renaming one changes the contract that existing clients rely
 * on. Known types and fault contracts tell the serializer which enum, state and fault types may
 * appear in messages.
 */
using TwinCAT.Ads.Wcf;
using System.ServiceModel;
using TwinCAT.Ads.Wcf.ErrorFaults;
#pragma warning disable 1591
namespace TwinCAT.Ads.Wcf
{
    /// <summary>
    /// SessionMode.NotAllowed makes the contract reject bindings that require sessions. Each
    /// ServiceKnownType entry registers a type the data contract serializer must accept in addition
    /// to the types that appear in the operation signatures.
    /// </summary>
    [ServiceContract(
        Namespace = "http://privalix.com/TwinCAT/Ads/Wcf/TcAdsServiceSimplex",
        SessionMode = SessionMode.NotAllowed)]
    [ServiceKnownType(typeof(AdsErrorCode))]
    [ServiceKnownType(typeof(AdsErrorErrorFault))]
    [ServiceKnownType(typeof(AdsReservedIndexGroups))]
    [ServiceKnownType(typeof(AdsReservedIndexOffset))]
    [ServiceKnownType(typeof(AdsTransMode))]
    [ServiceKnownType(typeof(AdsState))]
    [ServiceKnownType(typeof(StateInfo))]
    [ServiceKnownType(typeof(ArgumentErrorFault))]
    [ServiceKnownType(typeof(UnexpectedErrorFault))]
    [ServiceKnownType(typeof(AmsPort))]
    [ServiceKnownType(typeof(AmsRouterState))]
    [ServiceKnownType(typeof(AdsErrorFault))]
    internal interface ITcAdsServiceSimplex
    {
        /// <summary>
        /// Reads by variable name with an explicit length. The FaultContract entries list the typed
        /// faults this operation declares to clients, and each operation below declares its own
        /// set.
        /// </summary>
        [OperationContract(Name = "Read1")]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        byte[] Read(string netId, int port, string variableName, int length);


        /// <summary>
        /// Read2 and Read3 differ only in int versus long index group and offset. WCF operations
        /// are matched by name, not by parameter types, hence the numbered names.
        /// </summary>
        [OperationContract(Name = "Read2")]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]

        byte[] Read(string netId, int port, int indexGroup, int indexOffset, int length);

        [OperationContract(Name = "Read3")]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        byte[] Read(string netId, int port, long indexGroup, long indexOffset, int length);

        /// <summary>
        /// Unlike the Read overloads, this declares no ArgumentErrorFault, so that fault is not
        /// part of its contract.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        DeviceInfo ReadDeviceInfo(string netId, int port);

        /// <summary>
        /// Returns a StateInfo, which is also listed as a known type on the interface.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        StateInfo ReadState(string netId, int port);

        /// <summary>
        /// ReadWrite1 and ReadWrite2 pass the whole wrbuffer and a separate rdLength, and return a
        /// byte array. They differ only in int versus long index group and offset.
        /// </summary>
        [OperationContract(Name = "ReadWrite1")]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        byte[] ReadWrite(string netId, int port, int indexGroup, int indexOffset, int rdLength, byte[] wrbuffer);

        [OperationContract(Name = "ReadWrite2")]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        byte[] ReadWrite(string netId, int port, long indexGroup, long indexOffset, int rdLength, byte[] wrbuffer);

        /// <summary>
        /// ReadWrite3 and ReadWrite4 add wrOffset and wrLength after the buffer. They follow the
        /// same int and long pairing as ReadWrite1 and ReadWrite2.
        /// </summary>
        [OperationContract(Name = "ReadWrite3")]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        byte[] ReadWrite(string netId, int port, int indexGroup, int indexOffset, int rdLength, byte[] wrbuffer,
            int wrOffset, int wrLength);

        [OperationContract(Name = "ReadWrite4")]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        byte[] ReadWrite(string netId, int port, long indexGroup, long indexOffset, int rdLength, byte[] wrbuffer,
            int wrOffset, int wrLength);

        /// <summary>
        /// Write1 to Write3 send a whole buffer, addressed by variable name, by int index group and
        /// offset, or by long index group and offset.
        /// </summary>
        [OperationContract(Name = "Write1")]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        void Write(string netId, int port, string variableName, byte[] buffer);

        [OperationContract(Name = "Write2")]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        void Write(string netId, int port, int indexGroup, int indexOffset, byte[] buffer);

        [OperationContract(Name = "Write3")]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        void Write(string netId, int port, long indexGroup, long indexOffset, byte[] buffer);

        /// <summary>
        /// Write4 to Write6 mirror Write1 to Write3, with offset and length parameters added after
        /// the buffer.
        /// </summary>
        [OperationContract(Name = "Write4")]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        void Write(string netId, int port, string variableName, byte[] buffer, int offset, int length);

        [OperationContract(Name = "Write5")]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]

        void Write(string netId, int port, int indexGroup, int indexOffset, byte[] buffer, int offset, int length);

        [OperationContract(Name = "Write6")]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        void Write(string netId, int port, long indexGroup, long indexOffset, byte[] buffer, int offset, int length);

        /// <summary>
        /// Write7 and Write8 take no buffer, only the index group and offset. Like ReadDeviceInfo
        /// and ReadState, they declare no ArgumentErrorFault.
        /// </summary>
        [OperationContract(Name = "Write7")]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        void Write(string netId, int port, int indexGroup, int indexOffset);

        [OperationContract(Name = "Write8")]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        [FaultContract(typeof(AdsErrorErrorFault))]
        void Write(string netId, int port, long indexGroup, long indexOffset);

        /// <summary>
        /// WriteControl1 passes only a StateInfo, while WriteControl2 adds a buffer with offset and
        /// length. Only WriteControl2 declares ArgumentErrorFault.
        /// </summary>
        [OperationContract(Name = "WriteControl1")]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        void WriteControl(string netId, int port, StateInfo stateInfo);

        [OperationContract(Name = "WriteControl2")]
        [FaultContract(typeof(AdsErrorErrorFault))]
        [FaultContract(typeof(ArgumentErrorFault))]
        [FaultContract(typeof(AdsErrorFault))]
        [FaultContract(typeof(UnexpectedErrorFault))]
        void WriteControl(string netId, int port, StateInfo stateInfo, byte[] buffer, int offset, int length);
    }
}
