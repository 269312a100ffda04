/*
 * Builds a throwaway deployment for the tests, shared once per test class as an xUnit class
 * fixture. It creates a self-signed certificate with openssl, installs it in Mono's machine My
 * store and trust directory, and copies the site once per case with an edited web.config. It then
 * runs one FastCGI Mono server for all cases behind nginx on shifted ports and polls until a
 * static file answers. Dispose stops the processes, removes the certificate from both stores and
 * deletes the temporary root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;

namespace WelneDex.Client.Security.Jwt.Tests
{
    /// <summary>
    /// The example site's host (Mono's FastCGI server behind nginx) serving one application a case,
    /// each a copy of site/ with the built module and its own appSettings; null removes a setting.
    /// </summary>
    public class SiteHost : IDisposable
    {
        public const string Http = "http://127.0.0.1:18080", Https = "https://127.0.0.1:18443";
        /// <summary>
        /// Four levels up from the test output directory.
        /// </summary>
        static readonly string Site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../site"));
        /// <summary>
        /// A fresh directory per fixture, so parallel or leftover runs do not collide.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "jwt-site-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> processes = new List<Process>();
        readonly string trustedCert;
        public readonly X509Certificate2 Cert;
        readonly HttpClient client;

        public SiteHost()
        {
            // This also creates root itself, which Run and Start need as their working directory.
            Directory.CreateDirectory(Path.Combine(root, "tmp"));
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=welnedex-test");
            Run("openssl", "pkcs12 -export -legacy -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test");
            // -m targets the machine store, whose My directory Dispose later searches.
            Run("certmgr", "-add -c -m -p test My cert.pfx");
            // The trust file is named by the certificate's subject hash plus ".0". It is kept so
            // Dispose can delete it.
            trustedCert = "/usr/share/.mono/new-certs/Trust/" + Run("openssl", "x509 -hash -noout -in cert.pem").Trim() + ".0";
            File.Copy(Path.Combine(root, "cert.pem"), trustedCert, true);
            // Loaded from the PFX with its private key. The tests use it to verify RS256
            // signatures.
            Cert = new X509Certificate2(Path.Combine(root, "cert.pfx"), "test");

            // Outer keys are the application paths, and inner keys are setting names after
            // "WelneDex.Jwt.". A null value deletes the setting, and an empty map leaves the
            // configuration unchanged.
            var cases = new Dictionary<string, Dictionary<string, string>>
            {
                ["ok"] = new Dictionary<string, string>(),
                ["cert"] = new Dictionary<string, string> { ["UseCert"] = "True", ["CertThumbprint"] = Cert.Thumbprint },
                ["nocert"] = new Dictionary<string, string> { ["UseCert"] = "True", ["CertThumbprint"] = new string('0', 40) },
                ["nocookie"] = new Dictionary<string, string> { ["CookieName"] = null },
                ["badminutes"] = new Dictionary<string, string> { ["ValidForMinutes"] = "abc" },
                ["shortsecret"] = new Dictionary<string, string> { ["Secret"] = "123456789012345" },
                ["badthumb"] = new Dictionary<string, string> { ["UseCert"] = "True", ["CertThumbprint"] = "AB CD" },
            };
            foreach (var c in cases)
            {
                var dir = Path.Combine(root, c.Key);
                Directory.CreateDirectory(Path.Combine(dir, "app"));
                Directory.CreateDirectory(Path.Combine(dir, "bin"));
                foreach (var file in Directory.GetFiles(Path.Combine(Site, "app")))
                    File.Copy(file, Path.Combine(dir, "app", Path.GetFileName(file)));
                // Copies every DLL from the test output, including the module under test, into the
                // application's bin.
                foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                    File.Copy(dll, Path.Combine(dir, "bin", Path.GetFileName(dll)));
                var config = XDocument.Load(Path.Combine(Site, "web.config"));
                foreach (var setting in c.Value)
                {
                    // Single throws unless the site config has exactly one add element with that
                    // key, so only existing settings can be overridden.
                    var add = config.Descendants("add").Single(e => (string)e.Attribute("key") == "WelneDex.Jwt." + setting.Key);
                    if (setting.Value == null) add.Remove(); else add.SetAttributeValue("value", setting.Value);
                }
                config.Save(Path.Combine(dir, "web.config"));
            }
            // Adds the test HTTP and TLS listeners, whose relative certificate paths resolve under
            // the -p prefix, and moves the FastCGI upstream to 19000. Replace does nothing if the
            // expected text is missing.
            File.WriteAllText(Path.Combine(root, "nginx.conf"), File.ReadAllText(Path.Combine(Site, "nginx.conf"))
                .Replace("listen 127.0.0.1:8080;", "listen 127.0.0.1:18080; listen 127.0.0.1:18443 ssl; ssl_certificate cert.pem; ssl_certificate_key key.pem;")
                .Replace("127.0.0.1:9000", "127.0.0.1:19000"));

            // One server hosts every case, mapping for example /ok to root/ok.
            Start("fastcgi-mono-server4", "/applications=" + string.Join(",", cases.Keys.Select(k => $"/{k}:{root}/{k}")) + " /socket=tcp:127.0.0.1:19000");
            Start("nginx", $"-p {root}/ -c nginx.conf -g \"daemon off;\"");

            // With cookies off, each response's Set-Cookie stays visible and nothing is resent.
            // The callback accepts the self-signed certificate on the HTTPS port.
            client = new HttpClient(new HttpClientHandler { UseCookies = false, ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }) { Timeout = TimeSpan.FromSeconds(60) };
            // Retries once a second. After the sixtieth retry the filter no longer matches, so the
            // error escapes and the fixture fails.
            for (var tries = 0; ; tries++)
            {
                try { client.GetAsync(Http + "/ok/app/other.txt").Result.EnsureSuccessStatusCode(); break; }
                catch (Exception) when (tries < 60) { Thread.Sleep(1000); }
            }
        }

        public HttpResponseMessage Get(string url) => client.GetAsync(url).Result;

        string Run(string file, string args)
        {
            // Stdout is read to the end before WaitForExit, so a full pipe cannot stall the child.
            // Stderr is not captured.
            var p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args} exited with {p.ExitCode}");
            return output;
        }

        /// <summary>
        /// Does not wait. The process is recorded so Dispose can stop it.
        /// </summary>
        void Start(string file, string args) =>
            processes.Add(Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = root, UseShellExecute = false }));

        public void Dispose()
        {
            client.Dispose();
            foreach (var p in processes)
            {
                // kill sends SIGTERM, and each process then gets up to ten seconds to exit.
                Process.Start("kill", p.Id.ToString()).WaitForExit();
                p.WaitForExit(10000);
            }
            // certmgr chooses the stored file name, so the certificate is found by comparing its
            // DER bytes.
            foreach (var stored in Directory.GetFiles("/usr/share/.mono/certs/My"))
                if (File.ReadAllBytes(stored).SequenceEqual(Cert.RawData)) File.Delete(stored);
            File.Delete(trustedCert);
            Directory.Delete(root, true);
        }
    }
}
