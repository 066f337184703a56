/*
 * Payloads of DatasourceBase's events: a log level with its text, a progress count with a message
 * and an optional total, and endpoint progress without a message. A null TotalRecords means the
 * total is unknown.
 */
using BravaLor.Datasources.RUS2015.Support;
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceLogEventArgs : EventArgs
    {
        public DatasourceLogLevel Level { get; set; }
        public string Message { get; set; }
    }

    public class DatasourceProgressInfoEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }

    public class DatasourceEndpointProgressInfoEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }
}
