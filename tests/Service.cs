using System.Net;

namespace ZendetiaLauncher.Tests;

// The launcher's service as a listener on this machine: each request's path gets the bytes the
// test gives for it (200), or a status alone where it gives none.
static class Service
{
    public static (HttpListener Listener, string Url) Start(Func<string, (int Status, byte[]? Body)> answer)
    {
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = "http://localhost:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        var service = new HttpListener();
        service.Prefixes.Add(url);
        service.Start();
        _ = Task.Run(async () =>
        {
            while (service.IsListening)
            {
                var c = await service.GetContextAsync();
                var (status, body) = answer(c.Request.Url!.AbsolutePath);
                c.Response.StatusCode = status;
                if (body != null) c.Response.OutputStream.Write(body);
                c.Response.Close();
            }
        });
        return (service, url);
    }
}
