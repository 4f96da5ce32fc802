using System;
using System.ServiceModel;

namespace ValbeLia.AudiometryPublicInterface
{
    /// <summary>
    /// The tray program's public pipe, net.pipe://localhost/GalvoTor/Server: the connected USB
    /// audiometer and its current session.
    /// </summary>
    [ServiceContract]
    public interface IPublicInterfaceService
    {
        [OperationContract]
        Version GetDeviceVersion();

        [OperationContract]
        string GetSerialNumber();

        [OperationContract]
        string GetInstrumentType();

        [OperationContract]
        string GetData();

        [OperationContract]
        bool IsConnected();

        /// <summary>
        /// Disconnects the instrument and tries to connect it again every timeout seconds.
        /// </summary>
        [OperationContract]
        void DisconnectInstrument(int timeout);

        [OperationContract]
        void ConnectInstrument();
    }
}

namespace ValbeLia.AudiometryPrivateInterface
{
    /// <summary>
    /// The tray program's private pipe, net.pipe://localhost/GalvoTor/PrivateServer. A registered
    /// client hosts IPublicInterfaceCallbacks at net.pipe://localhost/GalvoTor/Client_{its id}.
    /// </summary>
    [ServiceContract]
    public interface IPrivateInterfaceService
    {
        [OperationContract]
        bool ServerReady();

        [OperationContract]
        void Register(Guid clientID);

        [OperationContract]
        void Unregister(Guid clientID);

        /// <summary>
        /// The session is sent to this client alone through OnNewData.
        /// </summary>
        [OperationContract]
        void RequestData(Guid clientID);

        [OperationContract]
        void ClearSession();
    }
}

namespace ValbeLia.AlviNo.Domain.Hardware
{
    /// <summary>
    /// What a registered client hears of the USB audiometer.
    /// </summary>
    [ServiceContract]
    public interface IPublicInterfaceCallbacks
    {
        [OperationContract]
        void OnNewData(string session);

        [OperationContract]
        void OnDeviceConnected(string serialNumber, string instrumentType);

        [OperationContract]
        void OnDeviceDisconnected();

        [OperationContract]
        void OnServerShuttingDown();
    }
}

namespace ValbeLia.InstrumentServicePublicInterface
{
    /// <summary>
    /// net.pipe://localhost/GalvoTor/InstrumentService.
    /// </summary>
    [ServiceContract]
    public interface IInstrumentService
    {
        [OperationContract]
        Version GetInstrumentServiceVersion();
    }
}
