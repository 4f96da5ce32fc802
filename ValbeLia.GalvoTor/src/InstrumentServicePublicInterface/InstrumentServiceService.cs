/*
 * Exposes a WCF service over a local named pipe that reports the running assembly's version. The
 * constructor builds the host, adds the endpoint and opens it, so creating the object is enough to
 * start serving. One instance serves all calls, and reentrant concurrency lets a call be
 * re-entered while an outgoing call is outstanding.
 */
using System;
using System.ServiceModel;
using System.Reflection;

using ValbeLia.InstrumentServicePublicInterface;
using System.Diagnostics.CodeAnalysis;
using log4net;

namespace ValbeLia.GalvoTor.InstrumentServicePublicInterface
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class InstrumentServiceService : IInstrumentService
    {
        private static readonly Type ClassType = typeof(InstrumentServiceService);
        private static readonly ILog Logger = LogManager.GetLogger(ClassType);

        private readonly ServiceHost host;

        private readonly Version instrumentServiceVersion;

        public InstrumentServiceService()
        {
            // The version is read once at construction, and every call returns that same object.
            instrumentServiceVersion = Assembly.GetExecutingAssembly().GetName().Version;

            // WCF requires InstanceContextMode.Single when a host is built from an existing
            // object, which is why that attribute is set on this class.
            host = new ServiceHost(this);
            // The binding settings come from the binding configuration named "BindingSettings" in
            // the application configuration file.
            var binding = new NetNamedPipeBinding("BindingSettings");

            host.AddServiceEndpoint(typeof(IInstrumentService), binding, "net.pipe://localhost/GalvoTor/InstrumentService");
            host.Open();
        }

        public Version GetInstrumentServiceVersion()
        {
            return instrumentServiceVersion;
        }

    }
}
