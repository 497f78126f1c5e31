// Stand-in for the QuabeTec licence server (the SOAP 1.1 service behind LicencingClient.IService): every request is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LicenceServer
{
    public static class Server
    {
        private const string Nil = "i:nil=\"true\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"";

        // The answer to each operation of IService, by its action name: no activation, no update, no migration, no licence known
        private static readonly Dictionary<string, string> Refusals = new Dictionary<string, string>()
        {
            ["PerformActivation"] = "<PerformActivationResult xmlns:a=\"http://schemas.datacontract.org/2004/07/CaldaNixLicencing\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + "<a:ActivationSuccessful>false</a:ActivationSuccessful><a:Data i:nil=\"true\"/><a:State>NoSuchKey</a:State></PerformActivationResult>",
            ["UpdateActivation"] = "<UpdateActivationResult>false</UpdateActivationResult>",
            ["RequestMigration"] = $"<RequestMigrationResult {Nil}/>",
            ["GetLicenceSummaries"] = "<GetLicenceSummariesResult xmlns:a=\"http://schemas.datacontract.org/2004/07/CaldaNixLicencing\"/>",
            ["GetLicenceSummary"] = $"<GetLicenceSummaryResult {Nil}/>",
        };

        public static void Main(string[] args)
        {
            var CertFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
            if (string.IsNullOrEmpty(CertFile))
            {
                Console.Error.WriteLine("Set SSL_CERT_FILE to the file the server's certificate is written to (and start the client with it too).");
                Environment.Exit(1);
            }

            var App = Start(args.Length > 0 ? int.Parse(args[0]) : 0, CertFile);
            Console.WriteLine($"Licence server stand-in (always refuses) at {ServiceAddress(App)}, certificate in {CertFile}");
            App.WaitForShutdown();
        }

        // Serves on 127.0.0.1:Port (0 picks a free port) with a new self-signed certificate for localhost, written as PEM to CertFile first
        public static WebApplication Start(int Port, string CertFile)
        {
            var Request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var Names = new SubjectAlternativeNameBuilder();
            Names.AddDnsName("localhost");
            Names.AddIpAddress(IPAddress.Loopback);
            Request.CertificateExtensions.Add(Names.Build());
            var Cert = Request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(CertFile, Cert.ExportCertificatePem());

            var Builder = WebApplication.CreateBuilder();
            Builder.Logging.ClearProviders();
            Builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, Port, l => l.UseHttps(Cert)));
            var App = Builder.Build();
            App.MapPost("/Service.svc", Answer);
            App.Start();
            return App;
        }

        // https://localhost:<port>/Service.svc, the value for QUABETEC_LICENCE_SERVER
        public static string ServiceAddress(WebApplication App)
        {
            var Bound = new Uri(App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First());
            return $"https://localhost:{Bound.Port}/Service.svc";
        }

        private static IResult Answer(HttpContext Context)
        {
            // SOAP 1.1 names the operation in the SOAPAction header: "http://tempuri.org/IService/<Operation>"
            var Action = Context.Request.Headers["SOAPAction"].ToString().Trim('"');
            var Operation = Action.Substring(Action.LastIndexOf('/') + 1);

            var Body = Refusals.TryGetValue(Operation, out string Result)
                ? $"<{Operation}Response xmlns=\"http://tempuri.org/\">{Result}</{Operation}Response>"
                : $"<s:Fault><faultcode>s:Client</faultcode><faultstring>Unknown action</faultstring></s:Fault>";

            return Results.Text($"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{Body}</s:Body></s:Envelope>",
                "text/xml; charset=utf-8", null, Result == null ? 500 : 200);
        }
    }
}
