/*
 * Turns Freshdesk contacts into flat phone-number records for the host datasource framework.
 * DatasourceInitialize parses and checks the JSON settings, and DatasourcePrepareForRead resets
 * the buffer and positions an enumerator on the first endpoint. Each DatasourceReadNextData call
 * pulls raw JSON from the base class and maps every contact to a mobile record and a phone record.
 * It discards entries without a number and returns records in portions. Progress events from the
 * base class go to a handler that adds counts across endpoints, and DatasourceFinalize releases
 * the buffer, so reading again needs another prepare call.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;


namespace BravaLor.Datasources.Freshdesk.RUS2015
{
    public class FreshdeskSimpleDatasource : FreshdeskDatasourceBase, IDatasource
    {
        /// <summary>
        /// Parsed in DatasourceInitialize; it is passed to the base class for each endpoint and
        /// supplies the URL for pop-up links.
        /// </summary>
        private FreshDeskSimpleSettings _settings;
        /// <summary>
        /// Current endpoint; DatasourcePrepareForRead positions it, and it advances once the base
        /// class reports that endpoint finished.
        /// </summary>
        private IEnumerator<FreshdeskEndpoint> _endpointEnumerator;

        //Constants
        private const string constIdentifier = "Identifier";
        /// <summary>
        /// Field identifiers, which match the property names of FreshdeskSimplePhoneRecord.
        /// </summary>
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constType = "Type";
        private const string constPopUpUri = "PopUpUri";

        //Internalization
        private List<FreshdeskSimplePhoneRecord> _data;
        /// <summary>
        /// Set once the enumerator has run past the last endpoint; after that only the buffer
        /// remains to be returned.
        /// </summary>
        private bool _endpointsDone;
        /// <summary>
        /// Progress and total of the current endpoint, taken from the latest progress event.
        /// </summary>
        private int _endpointProgress;
        private int? _endpointTotalRecords;
        /// <summary>
        /// Progress and totals of endpoints already finished, summed in initializeEndpoint.
        /// </summary>
        private int _progress;
        private int? _totalRecords;

        //Overrides: DatasourceGetInfo
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // Here this yields a single entry, Contacts.
            return Endpoints.Select(e => e.Name).ToArray();
        }

        //Overrides: DatasourceInitialize
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            //Attempt to deserialize the JSON settings to configure internalization
            _settings = JsonConvert.DeserializeObject<FreshDeskSimpleSettings>(JsonDatasourceSettings);
            if (_settings == null)
            {
                throw new ArgumentException("Invalid Freshdesk settings.");
            }
            // Every request uses both values, so missing ones are rejected before any download
            // starts.
            if (_settings.Url == null) { throw new ArgumentNullException("Url"); }
            if (_settings.ApiKey == null) { throw new ArgumentNullException("ApiKey"); }
            //Subscribe to events
            this.OnEndpointProgressInfo += FreshdeskSimpleDatasource_OnEndpointProgressInfo;

            // Newtonsoft ignores unknown members by default, so the returned JSON holds only Url
            // and ApiKey, whatever else the input contained.
            return JsonConvert.SerializeObject(_settings);
        }

        //Overrides: DatasourceAutoCreateFields
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        //Overrides: Data Preview
        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            //A preview reads the same records from the start; the host takes the first PreviewSize
            DatasourcePrepareForRead();
        }

        //Overrides: Data reading
        protected override void DatasourcePrepareForRead()
        {
            //Internalize
            _data = new List<FreshdeskSimplePhoneRecord>();

            // All counters restart at zero, so initializeEndpoint adds nothing to the sums for the
            // first endpoint.
            _endpointProgress = 0;
            _endpointTotalRecords = 0;
            _progress = 0;
            _totalRecords = 0;

            _endpointsDone = false;

            // The base constructor always adds Contacts, so the list is never empty and the first
            // MoveNext result is not checked.
            _endpointEnumerator = Endpoints.GetEnumerator();
            _endpointEnumerator.MoveNext();
            initializeEndpoint(_endpointEnumerator.Current);

        }

        protected override int DatasourceGetTotalRecords()
        {
            // No count is computed in advance; -1 is returned however much has been read.
            return -1;
        }

        /// <summary>
        /// Fills the buffer until it holds Portion records or all endpoints are done, then returns
        /// up to Portion. The Portion passed to the base class counts contacts, not output records.
        /// For example, 50 contacts that each have both numbers give 100 records, of which 50 are
        /// returned and 50 kept for the next call. FinishedReading is set on the call that drains
        /// the buffer after the last endpoint.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            // Read from FreshDesk while internal buffer is less than Portion and data is available
            while ((_data.Count < Portion) & (!(_endpointsDone)))
            {
                string endpointName = _endpointEnumerator.Current.Name;
                IEnumerable<JToken> data = ReadNextDataFromFreshdesk(Portion);

                // Only data from the endpoint named Contacts is mapped; data read for any other
                // name is dropped.
                if ((null != data) && (endpointName == "Contacts"))
                {
                    foreach (var contact in data)
                    {
                        // Each contact yields up to two records, labelled mobile and phone, in
                        // that order; a contact with neither number yields none.
                        addIfValidRecord(new FreshdeskContactSimplePhoneRecord(contact, "mobile", this._settings.Url));
                        addIfValidRecord(new FreshdeskContactSimplePhoneRecord(contact, "phone", this._settings.Url));
                    }
                }

                // Move to the next endpoint when the current one is exhausted
                if (FinishedReadingEndpoint)
                {
                    // When MoveNext fails, _endpointsDone ends the loop; with the single Contacts
                    // endpoint this happens right after it is exhausted.
                    if (_endpointEnumerator.MoveNext())
                    {
                        initializeEndpoint(_endpointEnumerator.Current);
                    }
                    else
                    {
                        _endpointsDone = true;
                    }
                }
            }

            // Determine count of records to remove from internal buffer
            int availableData = _data.Count;
            int recordsToRemove = Portion;
            // A partial portion is returned only when the buffer holds no more than requested;
            // FinishedReading waits until the endpoints are done as well.
            if (availableData <= Portion)
            {
                recordsToRemove = availableData;
                if (_endpointsDone)
                {
                    FinishedReading = true;
                }
            }

            // Remove and return the records
            List<FreshdeskSimplePhoneRecord> returnData = _data.GetRange(0, recordsToRemove);
            _data.RemoveRange(0, recordsToRemove);
            return returnData;
        }

        protected override void DatasourceFinalize()
        {
            // After this, DatasourceReadNextData needs DatasourcePrepareForRead to run again
            // first.
            _data = null;
        }

        private void addIfValidRecord(FreshdeskSimplePhoneRecord record)
        {
            // A JSON null converts to an empty string and a missing field leaves PhoneNumber null,
            // so both are skipped here.
            if (!string.IsNullOrEmpty(record.PhoneNumber))
            {
                _data.Add(record);
            }
        }

        /// <summary>
        /// Reports overall progress as the finished endpoints plus the current one; if either
        /// nullable total is null, the reported total is null.
        /// </summary>
        private void FreshdeskSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            _endpointProgress = e.Progress;
            _endpointTotalRecords = e.TotalRecords;

            fireProgressInfo("Reading Data from " + _endpointEnumerator.Current.Name, _progress + _endpointProgress, _totalRecords + _endpointTotalRecords);
        }

        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            return new List<DatasourceField>(){
                new DatasourceField{ Identifier = constIdentifier, FieldLabel = constIdentifier, FieldType = DatasourceFieldType.String},
                new DatasourceField{ Identifier = constDisplayName, FieldLabel = constDisplayName, FieldType=DatasourceFieldType.AccountIdentifier},
                new DatasourceField{ Identifier = constPhoneNumber, FieldLabel = constPhoneNumber, FieldType = DatasourceFieldType.PhoneNumber},
                new DatasourceField{ Identifier = constPhoneLabel, FieldLabel=constPhoneLabel, FieldType=DatasourceFieldType.String},
                new DatasourceField{ Identifier = constType, FieldLabel=constType, FieldType=DatasourceFieldType.String},
                new DatasourceField{ Identifier = constPopUpUri, FieldLabel= constPopUpUri, FieldType=DatasourceFieldType.Url},
            };
        }

        /// <summary>
        /// Restarts the base class on the given endpoint and folds the previous endpoint's progress
        /// and total into the running sums.
        /// </summary>
        private void initializeEndpoint(FreshdeskEndpoint FreshdeskEndpoint)
        {
            fireLog(DatasourceLogLevel.Debug, string.Format("Read data from Endpoint \"{0}\"", FreshdeskEndpoint.Name));

            //Initializes the RESTful requester to generate data requests from the endpoints
            InitializeFreshdesk(_settings, FreshdeskEndpoint.ApiRequest);

            _progress += _endpointProgress;
            _totalRecords = _totalRecords + _endpointTotalRecords;
        }

        /// <summary>
        /// Common base for output records; it reads the entity's id as Identifier, which stays null
        /// when the field is absent.
        /// </summary>
        private class FreshdeskSimplePhoneRecord
        {
            private readonly string identifier;


            public string Identifier { get { return identifier; } }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PopUpUri { get; set; }

            public FreshdeskSimplePhoneRecord(JToken Entity)
            {
                var idtoken = Entity["id"];
                if (null != idtoken)
                {
                    identifier = idtoken.ToString();
                }
            }
        }

        /// <summary>
        /// Maps a company entity; unlike the contact record, it sets PhoneLabel only when the phone
        /// field exists.
        /// </summary>
        private class FreshdeskCompanySimplePhoneRecord : FreshdeskSimplePhoneRecord
        {

            public FreshdeskCompanySimplePhoneRecord(JToken Entity, string PhoneKey, string Url, string CompanyId) : base(Entity)
            {
                var phone = Entity[PhoneKey];
                if (null != phone)
                {
                    PhoneLabel = PhoneKey;
                    PhoneNumber = phone.ToString();
                }

                var name = Entity["name"];
                if (null != name)
                {
                    DisplayName = name.ToString();
                }

                Type = "Company";
                UriBuilder popUp = new UriBuilder(Url);
                popUp.Path = string.Format("/companies/{0}", Identifier);
                PopUpUri = popUp.Uri.ToString();
            }
        }

        private class FreshdeskContactSimplePhoneRecord : FreshdeskSimplePhoneRecord
        {
            /// <summary>
            /// Maps one phone field of a contact. PhoneLabel is the field name even when the field
            /// is absent; PhoneNumber then stays null and addIfValidRecord drops the record.
            /// </summary>
            public FreshdeskContactSimplePhoneRecord(JToken Contact, string PhoneKey, string Url) : base(Contact)
            {
                PhoneLabel = PhoneKey;

                var phone = Contact[PhoneKey];
                if (null != phone)
                {
                    PhoneNumber = phone.ToString();

                }

                var name = Contact["name"];
                if (null != name)
                {
                    DisplayName = name.ToString();
                }

                Type = "Contact";
                // The link keeps the scheme and host of the settings URL and replaces the path;
                // for id 42 the path becomes /contacts/42.
                UriBuilder popUp = new UriBuilder(Url);
                popUp.Path = string.Format("/contacts/{0}", Identifier);
                PopUpUri = popUp.Uri.ToString();
            }
        }

        private class FreshdeskTicketSimplePhoneRecord : FreshdeskSimplePhoneRecord
        {

            /// <summary>
            /// Same mapping as for a contact, with Type Ticket and the path /tickets/{id}.
            /// </summary>
            public FreshdeskTicketSimplePhoneRecord(JToken Ticket, string PhoneKey, string Url) : base(Ticket)
            {
                PhoneLabel = PhoneKey;

                var phone = Ticket[PhoneKey];
                if (null != phone)
                {
                    PhoneNumber = phone.ToString();
                }

                var name = Ticket["name"];
                if (null != name)
                {
                    DisplayName = name.ToString();
                }

                Type = "Ticket";
                UriBuilder popUp = new UriBuilder(Url);
                popUp.Path = string.Format("/tickets/{0}", Identifier);
                PopUpUri = popUp.Uri.ToString();
            }
        }
    }
    /// <summary>
    /// Settings for this source; it adds nothing to Url and ApiKey.
    /// </summary>
    public class FreshDeskSimpleSettings : FreshdeskSettingsBase
    {

    }
}
