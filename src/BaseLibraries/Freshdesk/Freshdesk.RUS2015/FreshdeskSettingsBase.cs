/*
 * Holds the Freshdesk domain URL and API key used for every request.
 */
namespace BravaLor.Datasources.Freshdesk.RUS2015
{
    public class FreshdeskSettingsBase
    {
        public string Url { get; set; }
        public string ApiKey { get; set; }
    }
}
