/*
 * Shape of the JSON error body whose message field is reported when an API request fails.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace BravaLor.Datasources.Freshdesk.RUS2015
{
    public class ApiErrorReponse
    {
        public string message { get; set; }
        public string code { get; set; }
    }
}
