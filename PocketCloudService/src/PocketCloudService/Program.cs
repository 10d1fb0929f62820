/*
 * Runs the PocketCloud service as a console process. StartHosts first gives AetherController an
 * AetherHelper built on AetherInterfaceImpl.GetClientCallbacks, then opens one FaultHandlingHost
 * per contract at its ServiceEndpoint address. Main blocks on a ManualResetEvent until Ctrl+C and
 * then closes every host it opened.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Threading;
using AetherHelperLib;
using AetherManagedWrapper;
using AetherServiceLib;

namespace PocketCloudService
{
    public class Program
    {
        static void Main(string[] args)
        {
            List<ServiceHost> hosts = StartHosts();
            ManualResetEvent stop = new ManualResetEvent(false);
            // Setting e.Cancel keeps Ctrl+C from ending the process at once, so execution returns
            // past WaitOne and each host is closed.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            Console.WriteLine("PocketCloudService listening on " + ServiceEndpoint.Address("AetherInterface") + " (Ctrl+C stops)");
            stop.WaitOne();
            foreach (ServiceHost host in hosts)
                host.Close();
        }

        /// <summary>
        /// Hands AetherHelperLib the connected desktop client's callbacks and opens the service's hosts.
        /// </summary>
        public static List<ServiceHost> StartHosts()
        {
            // This happens before either host is opened.
            AetherController.SetAetherHelper(new AetherHelper(AetherInterfaceImpl.GetClientCallbacks));
            List<ServiceHost> hosts = new List<ServiceHost>();
            hosts.Add(OpenHost(typeof(AetherInterfaceImpl), typeof(IAetherInterface), "AetherInterface"));
            hosts.Add(OpenHost(typeof(AetherFileExplorerImpl), typeof(IAetherFileExplorerInterface), "FileExplorer"));
            return hosts;
        }

        static ServiceHost OpenHost(Type service, Type contract, string name)
        {
            ServiceHost host = new FaultHandlingHost(service);
            host.AddServiceEndpoint(contract, ServiceEndpoint.CreateBinding(), ServiceEndpoint.Address(name));
            // Open can throw, for example when the address is already in use; nothing here catches
            // that, so it reaches StartHosts' caller.
            host.Open();
            return host;
        }

        /// <summary>
        /// A host with FaultErrorHandler on every channel dispatcher.
        /// </summary>
        class FaultHandlingHost : ServiceHost
        {
            public FaultHandlingHost(Type service) : base(service)
            {
            }

            protected override void InitializeRuntime()
            {
                base.InitializeRuntime();
                // ChannelDispatchers is filled only by base.InitializeRuntime, so the handlers are
                // added after it returns; the cast assumes each entry is a ChannelDispatcher.
                foreach (ChannelDispatcherBase dispatcher in ChannelDispatchers)
                    ((ChannelDispatcher)dispatcher).ErrorHandlers.Add(new FaultErrorHandler());
            }
        }
    }
}
