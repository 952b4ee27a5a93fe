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
            Address     = endP.Address.ToString();
            Port        = endP.Port;
        }

        IPEndPoint  EndPoint    { get; set; }
        string      Address     { get; set; }
        int         Port        { get; set; }
    }
}
