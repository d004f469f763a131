// Stand-in for System.ServiceProcess.ServiceController, whose Refresh() and Status throw NotImplementedException
// under Mono: the RD service counts as Running while its HTTP port 127.0.0.1:11100 accepts a connection.
using System;
using System.Net.Sockets;
using System.ServiceProcess;

namespace ValviNor
{
    class ServiceController
    {
        public ServiceControllerStatus Status { get; private set; }

        /// <summary>
        /// Name ignored; .NET's controller binds to the named service.
        /// </summary>
        public ServiceController(String name)
        {
        }

        public void Refresh()
        {
            try
            {
                new TcpClient("127.0.0.1", 11100).Close();
                Status = ServiceControllerStatus.Running;
            }
            catch (SocketException)
            {
                Status = ServiceControllerStatus.Stopped;
            }
        }
    }
}
