// Stand-in for NetworkManagement, which asks Windows' network browse service for servers: these
// machines have none, so the SQL Servers found are the SQL Server stand-ins on this machine, each
// port from 1433 to 1442 that accepts a connection, as "localhost,PORT".
namespace NetworkManagement
{
    using System.Collections.Generic;
    using System.Net.Sockets;

    public enum ServerType
    {
        SQLServer
    }

    public class Servers : List<string>
    {
        public Servers(ServerType serverType)
        {
            for (int port = 1433; port <= 1442; port++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("localhost", port))
                    {
                        this.Add("localhost," + port);
                    }
                }
                catch (SocketException)
                {
                }
            }
        }
    }
}
