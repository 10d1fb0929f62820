/*
 * Logs exceptions a WCF service does not handle, writing message and stack trace between separator
 * lines through AetherInterfaceImpl.LogMessage, and leaves the reply fault as WCF built it.
 */
using System;
using AetherServiceLib;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;

namespace AetherServiceLib
{
    public class FaultErrorHandler : IErrorHandler
    {
        #region IErrorHandler Members

        public bool HandleError(Exception error)
        {
            AetherInterfaceImpl.LogMessage("---------FaultErrorHandler (Unhandled exception from service) ------------");
            AetherInterfaceImpl.LogMessage(error.Message);
            AetherInterfaceImpl.LogMessage(error.StackTrace);
            AetherInterfaceImpl.LogMessage("--------------------------------------------------------------------------");
            // Returning true tells WCF the error is handled, so it does not abort the session and
            // instance context.
            return true;
        }

        /// <summary>
        /// Leaving fault unassigned keeps WCF's default fault for the client.
        /// </summary>
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // not doing anything here 
        }

        #endregion
    }
}
