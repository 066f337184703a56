/*
 * Pages through a Freshdesk REST endpoint and hands out its JSON records in portions the caller
 * chooses. A subclass calls InitializeFreshdesk with settings and an API path, then calls
 * ReadNextDataFromFreshdesk repeatedly. Each call fetches pages of 100 through ApiGetRequest until
 * enough records are buffered or the endpoint runs dry; ApiGetRequest uses apiRequest to build an
 * authenticated HTTPS request. Records beyond the portion stay in a shared buffer for the next
 * call. FinishedReadingEndpoint turns true once the last page has been fetched and the buffer has
 * been handed out in full.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace BravaLor.Datasources.Freshdesk.RUS2015
{
    public abstract class FreshdeskDatasourceBase : DatasourceBase
    {
        /// <summary>
        /// Page size sent as per_page; a page shorter than this marks the end of the endpoint.
        /// </summary>
        private const int constApiPageLimit = 100;

        private FreshdeskSettingsBase _settings;
        private string _endpointApiRequest;
        private int rateLimitRemaining;
        private int rateLimitTotalPerHour = 1000;
        private int rateLimitUsedCurrentRequest;
        private int retryAfter;
        /// <summary>
        /// Page number of the next request, starting at 1; it advances only after a full page.
        /// </summary>
        private int _page = 1;
        private List<FreshdeskEndpoint> _endpoints;
        /// <summary>
        /// Records downloaded but not yet returned; it carries the overflow from one call to the
        /// next.
        /// </summary>
        private List<JToken> _unprocessedData;
        /// <summary>
        /// Running count of records downloaded from the current endpoint, reported through the
        /// endpoint progress event.
        /// </summary>
        private int _progress;
        private bool _finishedDownloading;
        private bool _finishedReadingEndpoint;

        /// <summary>
        /// Only this constructor adds to the private endpoint list, so it holds just Contacts.
        /// </summary>
        public FreshdeskDatasourceBase()
        {
            _endpoints = new List<FreshdeskEndpoint>();
            _endpoints.Add(new FreshdeskEndpoint { Name = "Contacts", ApiRequest = "/api/v2/contacts" });
        }

        public IEnumerable<FreshdeskEndpoint> Endpoints { get { return _endpoints; } }
        protected bool FinishedReadingEndpoint { get { return _finishedReadingEndpoint; } }

        /// <summary>
        /// Resets all per-endpoint state and must run before ReadNextDataFromFreshdesk, which uses
        /// _unprocessedData and _settings directly. Calling it again restarts the endpoint from
        /// page 1 with an empty buffer.
        /// </summary>
        protected void InitializeFreshdesk(FreshdeskSettingsBase Settings, string EndpointApiRequest)
        {
            // This assignment is process-wide and applies to every later HttpWebRequest, not only
            // Freshdesk calls.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            _unprocessedData = new List<JToken>();
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
            _settings = Settings;
            _endpointApiRequest = EndpointApiRequest;
            _page = 1;
            _progress = 0;
        }

        /// <summary>
        /// Returns up to Portion records. With Portion 50, the first call fetches page 1 (100
        /// records), returns 50 and keeps 50. The second call finds 50 buffered, so it downloads
        /// nothing and returns them. The third call fetches page 2. A short or empty page ends
        /// downloading, and the call that then drains the buffer sets FinishedReadingEndpoint.
        /// Exceptions from ApiGetRequest reach the caller unchanged.
        /// </summary>
        protected IEnumerable<JToken> ReadNextDataFromFreshdesk(int Portion)
        {
            // Read from Freshdesk while unprocessed data is less than Portion and data is available
            while ((_unprocessedData.Count < Portion) & (!_finishedDownloading))
            {
                List<JToken> results = new List<JToken>();
                var response = ApiGetRequest(_settings.Url, _endpointApiRequest, _settings.ApiKey, _page, constApiPageLimit);
                if (null != response)
                {

                    switch (response.Type)
                    {
                        // Only a JSON array counts as data; any other shape is logged and stops
                        // the endpoint, leaving results empty.
                        case JTokenType.Array:
                            results.AddRange(response);
                            _progress += response.Count();
                            this.fireDatasourceEndpointProgressInfo(_progress);
                            break;
                        default:
                            fireLog(DatasourceLogLevel.Error, "Unexpected results from API");
                            _finishedDownloading = true;
                            break;
                    }
                }


                // Check for end of data (received less data than request)
                if (results.Count() < constApiPageLimit)
                {
                    _finishedDownloading = true;
                }
                else
                {
                    //Data returned request next page
                    _page++;
                }

                // Add read data to unprocessed data
                _unprocessedData.AddRange(results);
            }

            // Determine count of records to remove from unprocessed
            int availableData = _unprocessedData.Count;
            int recordsToRemove = Portion;
            // The endpoint can be marked finished only when the buffer is emptied; leftover
            // records keep FinishedReadingEndpoint false.
            if (availableData <= Portion)
            {
                recordsToRemove = availableData;
                if (_finishedDownloading)
                {
                    _finishedReadingEndpoint = true;
                }
            }

            // Remove and return the records
            List<JToken> returnData = _unprocessedData.GetRange(0, recordsToRemove);
            _unprocessedData.RemoveRange(0, recordsToRemove);
            return returnData;
        }

        /// <summary>
        /// Sends a GET for one page and parses the body as JSON, and every failure surfaces as
        /// InvalidOperationException. For an HTTP error response, the body is read, logged and its
        /// message field used. For a WebException without a response, the exception's own message
        /// is used. Other exceptions, such as a JSON parse error, are wrapped. Exceptions thrown
        /// inside the WebException handler are not caught again by the general handler after it.
        /// </summary>
        private JToken ApiGetRequest(string DomainUrl, string ApiRequest, string ApiKey, int Page, int PageSize)
        {
            try
            {
                var httpRequest = apiRequest(DomainUrl, ApiRequest, ApiKey, Page, PageSize);
                httpRequest.Method = "GET";

                using (StreamReader sr = new StreamReader(httpRequest.GetResponse().GetResponseStream()))
                {
                    string resultstring = sr.ReadToEnd();
                    fireLog(DatasourceLogLevel.Debug, string.Format("Response from json API: {0}", resultstring));
                    return JToken.Parse(resultstring);
                }
            }
            catch (WebException error)
            {
                fireLog(DatasourceLogLevel.Error, string.Format("API request failed with message: {0}", error.Message));
                var errorResponse = error.Response as HttpWebResponse;

                if (null != errorResponse)
                {
                    using (StreamReader sr = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string errorString = sr.ReadToEnd();
                        fireLog(DatasourceLogLevel.Error, string.Format("Response from json API: {0}", errorString));
                        var apiResponse = JsonConvert.DeserializeObject<ApiErrorReponse>(errorString);
                        throw new InvalidOperationException(string.Format("API request failed with response: {0}", apiResponse.message));
                    }
                }
                else
                {
                    throw new InvalidOperationException(string.Format("API request failed with message: {0}", error.Message));
                }
            }
            catch (Exception error)
            {
                throw new InvalidOperationException(string.Format("API Request failed with exception: {0}", error.Message));
            }
        }

        /// <summary>
        /// Builds the URL from the domain, with scheme and port forced to HTTPS on 443 and the path
        /// replaced by ApiRequest. Any query already in DomainUrl is kept, and page and per_page
        /// are added or overwritten; page 3 with size 100 gives page=3&amp;per_page=100.
        /// </summary>
        private HttpWebRequest apiRequest(string DomainUrl, string ApiRequest, string ApiKey, int Page, int PageSize)
        {
            UriBuilder url = new UriBuilder(DomainUrl)
            {
                Scheme = "https",
                Port = 443,
                Path = ApiRequest,
            };

            NameValueCollection queryString = HttpUtility.ParseQueryString(url.Query);
            queryString["page"] = Page.ToString();
            queryString["per_page"] = PageSize.ToString();
            url.Query = queryString.ToString();

            var httpRequest = (HttpWebRequest)WebRequest.Create(url.Uri);
            // Basic authentication that sends the API key as the user name and a fixed X as the
            // password.
            string svcCredentials = Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:X", ApiKey)));
            httpRequest.Headers["Authorization"] = "Basic " + svcCredentials;
            httpRequest.ContentType = "application/json ";
            return httpRequest;
        }
    }
}
