// Stand-in for the servers that PDFixer and TalbeNia reach and that can't be had here:
// the timestamp authority (http://tsa.certum.pl, RFC 3161; reached through http_proxy), the CRL
// distribution points of test certificates, the stats endpoint, the update download folder and the
// licence server (which always refuses). One small HTTP server on 127.0.0.1 only.
//   mono StubServer.exe [--port 8765] [--root ./stubroot]
// A plain TcpListener rather than HttpListener: Mono's HttpListener bound to 127.0.0.1 turns away
// proxied requests (absolute URI, Host: tsa.certum.pl) with 400.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace StubServer
{
    public sealed class Server : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _root;
        private readonly TimeStampResponseGenerator _tsa;
        private int _teller;

        /// <summary>Starts listening on 127.0.0.1:port with files under root; Dispose stops it.</summary>
        public static IDisposable Start(int port, string root) { return new Server(port, root); }

        private Server(int port, string root)
        {
            _root = Path.GetFullPath(root);
            Directory.CreateDirectory(_root);
            _tsa = MaakTsa();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accepteer) { IsBackground = true }.Start();
        }

        public void Dispose() { _listener.Stop(); }

        private void Accepteer()
        {
            while (true)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { try { Behandel(c); } catch (Exception) { } finally { c.Close(); } });
            }
        }

        private void Behandel(TcpClient c)
        {
            NetworkStream s = c.GetStream();
            // Headers byte by byte up to the empty line, then the body by Content-Length.
            var kop = new StringBuilder();
            while (!kop.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0) return;
                kop.Append((char)b);
            }
            string[] regels = kop.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] eerste = regels[0].Split(' ');
            string methode = eerste[0], pad = eerste.Length > 1 ? eerste[1] : "/";
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < regels.Length; i++)
            {
                int p = regels[i].IndexOf(':');
                if (p > 0) headers[regels[i].Substring(0, p).Trim()] = regels[i].Substring(p + 1).Trim();
            }
            // Through a proxy the request line carries the absolute URI.
            int schema = pad.IndexOf("://");
            if (schema >= 0) { int p = pad.IndexOf('/', schema + 3); pad = p < 0 ? "/" : pad.Substring(p); }
            int q = pad.IndexOf('?');
            if (q >= 0) pad = pad.Substring(0, q);
            if (headers.ContainsKey("Expect")) Schrijf(s, "HTTP/1.1 100 Continue\r\n\r\n");
            string len;
            byte[] body = new byte[headers.TryGetValue("Content-Length", out len) ? int.Parse(len) : 0];
            for (int n = 0, r; n < body.Length; n += r)
                if ((r = s.Read(body, n, body.Length - n)) <= 0) return;

            string type;
            headers.TryGetValue("Content-Type", out type);
            // Any request whose Content-Type starts with application/timestamp-query gets a
            // granted timestamp, whatever its path, method or Host. A client pointed at any TSA
            // URL through this server therefore gets the same reply.
            if (type != null && type.StartsWith("application/timestamp-query"))
                Antwoord(s, 200, "application/timestamp-reply", Tijdstempel(body));
            else if (pad.StartsWith("/licence/"))
                Antwoord(s, 403, "application/json",
                    Encoding.UTF8.GetBytes("{\"status\":\"invalid\",\"message\":\"licence refused by stand-in\"}"));
            else if (methode == "POST" && pad.StartsWith("/stats"))
            {
                string map = Path.Combine(_root, "received");
                Directory.CreateDirectory(map);
                File.WriteAllBytes(Path.Combine(map, "stats-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-"
                    + Interlocked.Increment(ref _teller) + ".txt"), body);
                Antwoord(s, 200, "text/plain", Encoding.ASCII.GetBytes("OK"));
            }
            else if (methode == "GET" && pad.StartsWith("/crl/")) Bestand(s, "crl", pad.Substring(5), "application/pkix-crl");
            else if (methode == "GET" && pad.StartsWith("/download/")) Bestand(s, "download", pad.Substring(10), "application/octet-stream");
            else Antwoord(s, 404, "text/plain", Encoding.ASCII.GetBytes("not found"));
        }

        private void Bestand(Stream s, string map, string naam, string type)
        {
            string f = Path.Combine(_root, map, Path.GetFileName(Uri.UnescapeDataString(naam)));
            if (naam.Length > 0 && File.Exists(f)) Antwoord(s, 200, type, File.ReadAllBytes(f));
            else Antwoord(s, 404, "text/plain", Encoding.ASCII.GetBytes("not found"));
        }

        private static void Antwoord(Stream s, int code, string type, byte[] body)
        {
            string reden = code == 200 ? "OK" : code == 403 ? "Forbidden" : "Not Found";
            Schrijf(s, "HTTP/1.1 " + code + " " + reden + "\r\nContent-Type: " + type + "\r\nContent-Length: "
                + body.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(body, 0, body.Length);
        }

        private static void Schrijf(Stream s, string tekst)
        {
            byte[] b = Encoding.ASCII.GetBytes(tekst);
            s.Write(b, 0, b.Length);
        }

        /// <summary>A granted TimeStampResp over the request's imprint; nonce and certReq as asked.</summary>
        private byte[] Tijdstempel(byte[] query)
        {
            TimeStampRequest req = new TimeStampRequest(query);
            lock (_tsa)
                return _tsa.Generate(req, BigInteger.ValueOf(DateTime.UtcNow.Ticks), DateTime.UtcNow).GetEncoded();
        }

        /// <summary>The TSA key and certificate, made when the server starts.</summary>
        private static TimeStampResponseGenerator MaakTsa()
        {
            // The key and the self-signed certificate are made anew at every start. Unlike the
            // tokens of a public TSA, tokens here do not chain to any CA, and a certificate saved
            // from an earlier run will not match later tokens.
            RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
            kpg.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();
            var gen = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            X509Name naam = new X509Name("CN=StubServer Test TSA,O=Stand-in");
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetIssuerDN(naam);
            gen.SetSubjectDN(naam);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(5));
            gen.SetPublicKey(kp.Public);
            gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", kp.Private));
            var tokens = new TimeStampTokenGenerator(kp.Private, cert, TspAlgorithms.Sha256, "2.5.29.32.0");
            tokens.SetCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { cert }));
            return new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = 8765;
            string root = "stubroot";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--root") root = args[i + 1];
            }
            using (Server.Start(port, root))
            {
                Console.WriteLine("StubServer: http://127.0.0.1:" + port + "/ root " + Path.GetFullPath(root));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
