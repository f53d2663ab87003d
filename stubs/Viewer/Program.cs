// Stand-in for the archive viewer, the DDE server that ARSDDE talks to. It registers service and
// topic "ARS" the way the NDde stand-in looks them up, prints its start arguments, then each request,
// and answers each with "0". It ends when the client closes the conversation, or when none begins
// within 10 s, and then removes its registration.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Viewer
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(string.Join(" ", args));
            string registration = Path.Combine(Path.GetTempPath(), "NDde.ARS.ARS.port");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                File.WriteAllText(registration, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                var accept = listener.AcceptTcpClientAsync();
                if (!accept.Wait(10000))
                {
                    return;
                }
                using (TcpClient client = accept.Result)
                using (StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false)))
                using (StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true })
                {
                    string request;
                    while ((request = reader.ReadLine()) != null)
                    {
                        Console.WriteLine(request);
                        writer.WriteLine("0");
                    }
                }
            }
            finally
            {
                File.Delete(registration);
                listener.Stop();
            }
        }
    }
}
