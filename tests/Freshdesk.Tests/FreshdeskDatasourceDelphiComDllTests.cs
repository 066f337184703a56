using BravaLor.Datasources.Freshdesk.DelphiComDll;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.Stubs.FreshdeskApi;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace BravaLor.Datasources.Freshdesk.Tests
{
    //The jobs as the Delphi program runs them, through the COM class
    public class FreshdeskDatasourceDelphiComDllTests
    {
        private const string constApiKey = "TestApiKey";
        /// <summary>
        /// The 60 even ids carry a mobile and the 40 multiples of three a phone, so a full read
        /// yields 100 numbers; multiples of six give two records.
        /// </summary>
        private const int constContacts = 120;

        //The stand-in for the Freshdesk API, once per test run: contacts with a mobile on even ids and a phone on ids divisible by three
        static FreshdeskDatasourceDelphiComDllTests()
        {
            var contacts = new JArray(Enumerable.Range(1, constContacts).Select(id => new JObject {
                { "id", id }, { "name", "Contact " + id }, { "mobile", id % 2 == 0 ? "+31 6 " + id : null }, { "phone", id % 3 == 0 ? "+31 20 " + id : null } }));
            string certificatePath = Path.Combine(Path.GetTempPath(), "freshdesk-api-tests.pem");
            FreshdeskApiStub.Start(contacts.ToString(), constApiKey, certificatePath);
            string thumbprint = X509Certificate2.CreateFromPem(File.ReadAllText(certificatePath)).Thumbprint;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == thumbprint;
        }

        [Fact]
        public void GetInfoGivesTheEndpointNames()
        {
            Assert.Equal("[\"Contacts\"]", new FreshdeskDatasourceDelphiComDll().GetInfo("{}"));
        }

        [Fact]
        public void InitializeGivesTheSettingsBackAndRefusesMissingOnes()
        {
            var datasource = new FreshdeskDatasourceDelphiComDll();
            var settings = JObject.Parse(datasource.Initialize("{\"Url\":\"https://example.freshdesk.com\",\"ApiKey\":\"key\"}", true));
            Assert.Equal("https://example.freshdesk.com", (string)settings["Url"]);
            Assert.Equal("key", (string)settings["ApiKey"]);

            Assert.Equal("Url", Assert.Throws<ArgumentNullException>(() => datasource.Initialize("{\"ApiKey\":\"key\"}", true)).ParamName);
            Assert.Equal("ApiKey", Assert.Throws<ArgumentNullException>(() => datasource.Initialize("{\"Url\":\"https://example.freshdesk.com\"}", true)).ParamName);
            // Assert.Throws wants the exact type, so the empty string must raise ArgumentException
            // itself, not a subclass such as ArgumentNullException.
            Assert.Throws<ArgumentException>(() => datasource.Initialize("", true));
        }

        [Fact]
        public void AutoCreateFieldsGivesTheSixRecordFields()
        {
            var fields = JArray.Parse(new FreshdeskDatasourceDelphiComDll().AutoCreateFields());
            Assert.Equal(new[] { "Identifier", "DisplayName", "PhoneNumber", "PhoneLabel", "Type", "PopUpUri" }, fields.Select(f => (string)f["Identifier"]));
            // Newtonsoft writes the enum as its number, so the third field's FieldType is compared
            // as an int.
            Assert.Equal((int)DatasourceFieldType.PhoneNumber, (int)fields[2]["FieldType"]);
        }

        [Fact]
        public void ReadGivesTheNumbersOfAllContactsOverPages()
        {
            var datasource = new FreshdeskDatasourceDelphiComDll();
            int progress = 0;
            datasource.OnProgressInfo += (Message, Progress, TotalRecords) => progress = Progress;
            datasource.Initialize(settings(constApiKey), true);
            datasource.PrepareForRead();
            List<JToken> records = readAll(datasource);
            datasource.FinalizeDatasource();

            // For each contact the mobile comes before the phone: 2 mobile, 3 phone, 4 mobile, 6
            // mobile, 6 phone, so records[4] below is contact 6's phone.
            var expected = Enumerable.Range(1, constContacts).SelectMany(id => new[] { id % 2 == 0 ? id + " mobile" : null, id % 3 == 0 ? id + " phone" : null }).Where(r => null != r);
            Assert.Equal(expected, records.Select(r => r["Identifier"] + " " + r["PhoneLabel"]));
            Assert.Equal(JArray.Parse(datasource.AutoCreateFields()).Select(f => (string)f["Identifier"]).OrderBy(n => n), ((JObject)records[0]).Properties().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("+31 20 6", (string)records[4]["PhoneNumber"]);
            Assert.Equal("Contact 6", (string)records[4]["DisplayName"]);
            Assert.Equal("https://localhost/contacts/6", (string)records[4]["PopUpUri"]);
            // The last Progress reported equals the contact count, 120, not the 100 records
            // returned.
            Assert.Equal(constContacts, progress);
        }

        [Fact]
        public void PreviewGivesTheFirstRecordsAndAReadAfterItGivesAll()
        {
            var datasource = new FreshdeskDatasourceDelphiComDll();
            datasource.Initialize(settings(constApiKey), true);
            // Contact 1 has neither number, so the three records come from contacts 2, 3 and 4.
            datasource.PrepareForPreview(3);
            var preview = JArray.Parse(datasource.ReadNextData(3));
            Assert.Equal(new[] { "2 mobile", "3 phone", "4 mobile" }, preview.Select(r => r["Identifier"] + " " + r["PhoneLabel"]));

            // PrepareForRead after the preview starts over: the read begins at contact 2 again and
            // returns all 100 records.
            datasource.PrepareForRead();
            List<JToken> records = readAll(datasource);
            Assert.Equal("2", (string)records[0]["Identifier"]);
            Assert.Equal(100, records.Count);
        }

        [Fact]
        public void ReadWithAWrongKeyFailsWithTheApiMessage()
        {
            var datasource = new FreshdeskDatasourceDelphiComDll();
            var errors = new List<string>();
            datasource.OnLog += (Level, Message) => { if (Level == (int)DatasourceLogLevel.Error) { errors.Add(Message); } };
            datasource.Initialize(settings("WrongKey"), true);
            datasource.PrepareForRead();
            var error = Assert.Throws<InvalidOperationException>(() => datasource.ReadNextData(10));
            Assert.EndsWith("You have to be logged in to perform this action.", error.Message);
            Assert.NotEmpty(errors);
        }

        private static string settings(string ApiKey)
        {
            return new JObject { { "Url", "https://localhost" }, { "ApiKey", ApiKey } }.ToString();
        }

        private static List<JToken> readAll(FreshdeskDatasourceDelphiComDll Datasource)
        {
            var records = new List<JToken>();
            while (!Datasource.FinishedReading)
            {
                // Ends only when the datasource sets FinishedReading; each call asks for 30
                // records.
                records.AddRange(JArray.Parse(Datasource.ReadNextData(30)));
            }
            return records;
        }
    }
}
