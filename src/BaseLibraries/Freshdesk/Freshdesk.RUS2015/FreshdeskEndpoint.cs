/*
 * Pairs an endpoint's display name with the API path its records are read from.
 */
namespace BravaLor.Datasources.Freshdesk.RUS2015
{
    public class FreshdeskEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }
    }
}
