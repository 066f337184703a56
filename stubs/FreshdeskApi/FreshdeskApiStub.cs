//Stand-in for the Freshdesk API server, which cannot be reached from here: serves GET /api/v2/contacts
//from a given contacts array on https://localhost:443, with a self-signed certificate for localhost made at start.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace BravaLor.Datasources.Stubs.FreshdeskApi
{
    public class FreshdeskApiStub
    {
        //Usage: FreshdeskApi <contacts.json> <ApiKey> <certificate.pem>
        public static void Main(string[] args)
        {
            Start(File.ReadAllText(args[0]), args[1], args[2]).WaitForShutdown();
        }

        //Starts the stand-in and writes its certificate as PEM to CertificatePemPath
        public static WebApplication Start(string ContactsJson, string ApiKey, string CertificatePemPath)
        {
            JsonElement[] contacts = JsonSerializer.Deserialize<JsonElement[]>(ContactsJson);
            X509Certificate2 certificate = createCertificate();
            File.WriteAllText(CertificatePemPath, certificate.ExportCertificatePem());

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(443, listen => listen.UseHttps(certificate)));
            var app = builder.Build();
            // Minimal API binding makes page and per_page required here, so a request without them
            // fails before the handler runs; Freshdesk instead defaults to page 1 and 30 per page.
            app.MapGet("/api/v2/contacts", (HttpRequest request, int page, int per_page) =>
            {
                if (apiKeyOf(request) != ApiKey)
                {
                    return Results.Json(new { code = "invalid_credentials", message = "You have to be logged in to perform this action." }, statusCode: 401);
                }
                return Results.Json(contacts.Skip((page - 1) * per_page).Take(per_page));
            });
            app.StartAsync().Wait();
            return app;
        }

        //Basic auth "<ApiKey>:X": the part before the colon
        private static string apiKeyOf(HttpRequest request)
        {
            string authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Basic "))
            {
                return null;
            }
            string credentials = Encoding.ASCII.GetString(Convert.FromBase64String(authorization.Substring(6)));
            return credentials.Split(':')[0];
        }

        private static X509Certificate2 createCertificate()
        {
            var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var subjectAlternativeName = new SubjectAlternativeNameBuilder();
            subjectAlternativeName.AddDnsName("localhost");
            request.CertificateExtensions.Add(subjectAlternativeName.Build());
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }
    }
}
