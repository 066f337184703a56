/*
 * The contract the COM wrapper adapts. The host and the tests call GetInfo, Initialize and
 * AutoCreateFields, then PrepareForPreview or PrepareForRead, then ReadNextData until
 * FinishedReading turns true, and FinalizeDatasource last.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IDatasource
    {
        event EventHandler<DatasourceLogEventArgs> OnLog;
        event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;

        bool FinishedReading { get; }

        object GetInfo(string JsonDatasourceGetInfoRequest);
        string Initialize(string JsonDatasourceSettings, bool FullImport);
        IEnumerable<DatasourceField> AutoCreateFields();
        void PrepareForPreview(int PreviewSize);
        void PrepareForRead();
        int GetTotalRecords();
        IEnumerable<object> ReadNextData(int Portion);
        void FinalizeDatasource();
    }
}
