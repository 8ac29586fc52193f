// Stand-in for the internet services that BelleVia and the Coder call (this machine has no
// internet): weather, news, place search, euro rates, face detection and the AI providers, answered
// from the small files in data/ (see Services.cs). It is an HTTP proxy on 127.0.0.1: plain
// "GET http://host/..." requests and "CONNECT host:443" tunnels, which it answers with TLS itself,
// using a certificate for the asked host signed by a CA made at start. Requests sent straight to
// its own address (http://127.0.0.1:PORT/v1/...) reach the AI routes as an OpenAI-compatible server.
//
// Usage: WebServices OUTDIR [PORT]. It writes OUTDIR/ca.pem (the CA) and then OUTDIR/port (the
// port, a free one when none is given). stubs/run starts it and exports for the command it runs:
//   http_proxy, https_proxy (and upper case) = http://127.0.0.1:PORT; no_proxy = api.nuget.org,localhost,127.0.0.1
//   SSL_CERT_FILE = the system's CA bundle plus this CA
//   STUBS_WEB     = http://127.0.0.1:PORT (the OpenAI-compatible base address is $STUBS_WEB/v1)
//   STUBS_DATA    = this data folder: keys.txt holds one key a line for weather, news, face
//                   (the order of BelleVia's Web.Codes); ai-keys.txt one key a line for
//                   Anthropic, OpenAI, and the OpenAI-compatible server at STUBS_WEB
//   STUBS_SERIAL  = the folder holding the serial pair Com3/Dev3
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

string outDir = args.Length > 0 ? args[0] : ".";
var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var caRequest = new CertificateRequest("CN=WebServices stand-in CA", caKey, HashAlgorithmName.SHA256);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
X509Certificate2 ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(Path.Combine(outDir, "ca.pem"), ca.ExportCertificatePem());

var leaves = new ConcurrentDictionary<string, X509Certificate2>();
X509Certificate2 Leaf(string host) => leaves.GetOrAdd(host, h =>
{
    var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=" + h, key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    if (IPAddress.TryParse(h, out IPAddress ip)) names.AddIpAddress(ip); else names.AddDnsName(h);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    byte[] serial = RandomNumberGenerator.GetBytes(16);
    serial[0] &= 0x7F;
    using X509Certificate2 cert = request.Create(ca, ca.NotBefore, ca.NotAfter.AddDays(-1), serial);
    return cert.CopyWithPrivateKey(key);
});

var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 0);
listener.Start();
int port = ((IPEndPoint)listener.LocalEndpoint).Port;
File.WriteAllText(Path.Combine(outDir, "port.tmp"), port.ToString());
File.Move(Path.Combine(outDir, "port.tmp"), Path.Combine(outDir, "port"), true);
Console.WriteLine($"WebServices stand-in on 127.0.0.1:{port}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

// One request per connection: each answer says "Connection: close".
async Task Serve(TcpClient client)
{
    using TcpClient _ = client;
    Stream stream = client.GetStream();
    string host, target;
    try
    {
        Request request = await Request.Read(stream);
        if (request == null) return;
        if (request.Method == "CONNECT")
        {
            host = request.Target.Split(':')[0];
            await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
            var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(Leaf(host));
            stream = tls;
            request = await Request.Read(stream);
            if (request == null) return;
            target = request.Target;
        }
        else if (request.Target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(request.Target);
            (host, target) = (uri.Host, uri.PathAndQuery);
        }
        else
        {
            (host, target) = ((request.Header("Host") ?? "127.0.0.1").Split(':')[0], request.Target);
        }
        request.SetTarget(target);
        Response response;
        try { response = Services.Handle(host, request); }
        catch (Exception ex) { response = new Response(400, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
        string head = $"HTTP/1.1 {response.Status} {Reason(response.Status)}\r\nContent-Type: {response.Type}\r\n" +
            $"Content-Length: {response.Body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(response.Body);
        await stream.FlushAsync();
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex.Message);
    }
}

static string Reason(int status) => status switch
{
    200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 404 => "Not Found", _ => "Error"
};

record Response(int Status, string Type, byte[] Body);

class Request
{
    public string Method, Target, Path = "";
    public Dictionary<string, string> Query = new();
    public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = [];

    public string Header(string name) => Headers.GetValueOrDefault(name);

    public string Text => Encoding.UTF8.GetString(Body);

    public void SetTarget(string target)
    {
        int q = target.IndexOf('?');
        Path = q < 0 ? target : target[..q];
        foreach (string pair in (q < 0 ? "" : target[(q + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = pair.Split('=', 2);
            Query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
    }

    public static async Task<Request> Read(Stream stream)
    {
        string[] first = (await ReadLine(stream)).Split(' ');
        if (first.Length < 3) return null;
        var request = new Request { Method = first[0], Target = first[1] };
        for (string line; (line = await ReadLine(stream)) != "";)
        {
            int colon = line.IndexOf(':');
            request.Headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        if (request.Header("Content-Length") is string length)
        {
            request.Body = new byte[int.Parse(length)];
            await stream.ReadExactlyAsync(request.Body);
        }
        else if (request.Header("Transfer-Encoding")?.Contains("chunked") == true)
        {
            var body = new MemoryStream();
            for (int size; (size = Convert.ToInt32((await ReadLine(stream)).Split(';')[0], 16)) > 0; await ReadLine(stream))
            {
                byte[] chunk = new byte[size];
                await stream.ReadExactlyAsync(chunk);
                body.Write(chunk);
            }
            while (await ReadLine(stream) != "") { }
            request.Body = body.ToArray();
        }
        return request;
    }

    static async Task<string> ReadLine(Stream stream)
    {
        var line = new List<byte>();
        byte[] one = new byte[1];
        while (await stream.ReadAsync(one) == 1 && one[0] != '\n') line.Add(one[0]);
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
    }
}
