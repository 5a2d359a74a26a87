/*
 * Defines the WCF contracts between XAPI clients and the service. The control contract covers a
 * client's session through Connect, KeepAlive and Disconnect, and queries hardware state, product
 * id and system settings; its callback contract lets the server push hardware and target
 * connection changes. The legacy contract mirrors an RP1210-style API: a client connects for one
 * protocol, gets back a short client id, and passes that id to the later read, send, filter and
 * address calls, while the legacy callback contract carries received CAN, J1939 and J1708 messages
 * back to the client.
 */
using System;
using System.ServiceModel;
using System.Xml.Serialization;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.J1708.Types;
using Seldelio.ZENDAVIK.J1939.Types;


namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    /// <summary>
    /// SessionMode.Required and a CallbackContract mean the binding must support sessions and
    /// duplex messaging; the Namespace string is part of the wire contract, so both ends must use
    /// the same value.
    /// </summary>
    [ServiceContract(Namespace = "Seldelio.ZENDAVIK.DriverSuite.XAPI.Server.Control.Server", 
        CallbackContract = typeof(IXAPIServiceContractControlCallback), SessionMode = SessionMode.Required)]
    public interface IXAPIServiceContractControl
    {
        [OperationContract]
        Guid Connect();

        [OperationContract]
        void Disconnect(Guid id);

        [OperationContract]
        void KeepAlive();

        [OperationContract]
        bool IsHardwareConnected();

        [OperationContract]
        ProductIdData GetProductIdData();

        [OperationContract]
        SystemSettings GetSystemSettings();

        [OperationContract]
        bool EnterBootMode(UInt32 magicNumber);
    }


    [ServiceContract(Namespace = "Seldelio.ZENDAVIK.DriverSuite.XAPI.Server.Control.Server")]
    public interface IXAPIServiceContractControlCallback
    {
        /// <summary>
        /// Callback operations are not marked one-way, so by the WCF default the server waits for
        /// each client's reply.
        /// </summary>
        [OperationContract]
        void NotifyHardwareState(bool connected);

        [OperationContract]
        void NotifyTargetConnectionStateChanged(bool connected, TargetInfo targetInfo);
    }


    [ServiceContract(Namespace = "Seldelio.ZENDAVIK.DriverSuite.XAPI.Server.Legacy.Server", 
        CallbackContract = typeof(IXAPIServiceContractLegacyCallback), SessionMode = SessionMode.Required)]
    public interface IXAPIServiceContractLegacy
    {
        [OperationContract]
        bool TestConnection();

        /// <summary>
        /// The returned short is the client id that the other legacy operations take, and the
        /// caller's XAPIConnectionInfo is sent to the server along with the connect request.
        /// </summary>
        [OperationContract]
        short RP1210ClientConnect(RP1210Parameters.ConnectionProtocol protocol, int queueSize, RP1210Parameters.ReceiveMode receiveMode, XAPIConnectionInfo xapiConnectionInfo);

        [OperationContract]
        short RP1210ClientDisconnect(short clientId);

        /// <summary>
        /// Each read returns its message type together with two out parameters, a short status and
        /// a messageRead flag; the CAN and J1708 reads below have the same shape.
        /// </summary>
        [OperationContract]
        J1939Message RP1210ReadJ1939Message(short clientId, out short returnValue, out bool messageRead);

        [OperationContract]
        CANFrame RP1210ReadCANMessage(short clientId, out short returnValue, out bool messageRead);

        [OperationContract]
        J1708Types.J1708Message RP1210ReadJ1708Message(short clientId, out short returnValue, out bool messageRead);

        [OperationContract]
        short RP1210ProtectJ1939Address(short clientId, byte sourceAddress, J1939Name name);

        [OperationContract]
        short RP1210ReleaseJ1939Address(short clientId, byte address);

        [OperationContract]
        short RP1210SetAllFiltersToPass(short clientId);

        [OperationContract]
        short RP1210SetAllFiltersToDiscard(short clientId);

        [OperationContract]
        short RP1210SendJ1939Message(short clientId, J1939Message msg);

        [OperationContract]
        short RP1210SendCANMessage(short clientId, CANFrame cf);

        [OperationContract]
        short RP1210SendJ1708Message(short clientId, J1708Types.J1708Message msg);

        [OperationContract]
        short RP1210FlushBuffers(short clientId);

        [OperationContract]
        short RP1210SetEchoState(short clientId, bool echo);

        [OperationContract]
        short RP1210SetMessageReceive(short clientId, bool receiveEnabled);

        [OperationContract]
        short RP1210SetFilterType(short clientId, RP1210Parameters.ProtocolFilterType filterType);

        [OperationContract]
        short RP1210AddJ1939Filter(short clientId, RP1210Parameters.J1939Filter filter);

        /// <summary>
        /// CAN filters are passed as frame type, mask and header values rather than as a filter
        /// object like the J1939 one.
        /// </summary>
        [OperationContract]
        short RP1210AddCANFilter(short clientId, CANFrameType frameType, uint mask, uint header);

        [OperationContract]
        short RP1210AddJ1708Filter(short clientId, byte mid);

        [OperationContract]
        RP1210Parameters.APIStatus RP1210GetAPIStatus();

        [OperationContract]
        void RP1210GetFirmwareVersion(out int major, out int minor, out int build);

        [OperationContract]
        short RP1210LookupError(short errorCode, out string description);
    }


    [ServiceContract(Namespace = "Seldelio.ZENDAVIK.DriverSuite.XAPI.Server.Legacy.Server")]
    public interface IXAPIServiceContractLegacyCallback
    {
        /// <summary>
        /// Each pushed message is tagged with a clientId of the kind that RP1210ClientConnect
        /// returns.
        /// </summary>
        [OperationContract]
        void ReceiveCANMessage(CANFrame cf, short clientId);

        [OperationContract]
        void ReceiveJ1939Message(J1939Message msg, short clientId);

        [OperationContract]
        void ReceiveJ1708Message(J1708Types.J1708Message msg, short clientId);
        
    }



}
