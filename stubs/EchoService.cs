// Stand-in for a SOAP service, which cannot be reached here: a one-operation contract and a
// loopback HTTP endpoint that answers it in SOAP 1.1, as BasicHttpBinding speaks it.
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;

namespace FENVOZO.Stubs;

[ServiceContract]
public interface IEchoService
{
    [OperationContract]
    string Echo(string text);
}

public sealed class EchoServer : IDisposable
{
    private const string Namespace = "http://tempuri.org/";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private readonly HttpListener _listener = new();

    public EchoServer()
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/echo";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Serve();
    }

    public string Url { get; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            // Every request is answered as Echo whatever its SOAPAction header or HTTP method,
            // unlike a WCF service on BasicHttpBinding, which picks the operation by SOAPAction
            // and faults on an unknown one.
            var request = XDocument.Load(context.Request.InputStream);
            var text = request.Descendants(XName.Get("text", Namespace)).FirstOrDefault()?.Value;
            var response = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body",
                    new XElement(XName.Get("EchoResponse", Namespace),
                        new XElement(XName.Get("EchoResult", Namespace), text)))));

            var bytes = Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    public void Dispose() => _listener.Close();
}
