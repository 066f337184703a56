using BravaLor.Datasources.Freshdesk.DelphiComDll;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace BravaLor.Datasources.Freshdesk.Tests
{
    //The jobs as the Delphi program runs them, through the COM class
    public class FreshdeskDatasourceDelphiComDllTests
    {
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
            Assert.Throws<ArgumentException>(() => datasource.Initialize("", true));
        }

        [Fact]
        public void AutoCreateFieldsGivesTheSixRecordFields()
        {
            var fields = JArray.Parse(new FreshdeskDatasourceDelphiComDll().AutoCreateFields());
            Assert.Equal(new[] { "Identifier", "DisplayName", "PhoneNumber", "PhoneLabel", "Type", "PopUpUri" }, fields.Select(f => (string)f["Identifier"]));
            Assert.Equal((int)DatasourceFieldType.PhoneNumber, (int)fields[2]["FieldType"]);
        }
    }
}
