/*
 * Packages the remote IP endpoint of a peer for connect and disconnect events, copying its address
 * text and port out once at construction.
 */
using System;
using System.Net;
using System.Net.Security;

namespace WsSharpServer
{
    public class ConnectEventArgs : EventArgs
    {
        public ConnectEventArgs(IPEndPoint endP)
        {
            if (endP == null) 
	        {
	            throw new ArgumentNullException("EndPoint cannot be null");
	        }
            EndPoint    = endP;
            // Address is the endpoint's IP as text, read once here from the endpoint given.
            Address     = endP.Address.ToString();
            Port        = endP.Port;
        }

        public IPEndPoint  EndPoint    { get; private set; }
        public string      Address     { get; private set; }
        public int         Port        { get; private set; }
    }
}
