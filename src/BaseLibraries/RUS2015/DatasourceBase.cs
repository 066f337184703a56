/*
 * Base for datasources: each public method forwards to one protected abstract hook that a subclass
 * fills in, and the public members cover all of IDatasource's. Both prepare methods reset
 * FinishedReading to false, and only subclasses can set it, so callers loop on ReadNextData until
 * a subclass sets it true. Subclasses report through fireLog, fireProgressInfo and
 * fireDatasourceEndpointProgressInfo, which raise the matching event only when a handler is
 * attached.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015
{
    public abstract class DatasourceBase
    {
        public event EventHandler<DatasourceLogEventArgs> OnLog;
        public event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;
        /// <summary>
        /// Not part of IDatasource, so the COM wrapper never sees it; only
        /// fireDatasourceEndpointProgressInfo raises it.
        /// </summary>
        public event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        public bool FinishedReading { get; protected set; }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        public void PrepareForPreview(int PreviewSize)
        {
            // Reset before the hook so that a read after a finished preview or read loops again;
            // the tests read fully after a preview.
            FinishedReading = false;
            DatasourcePrepareForPreview(PreviewSize);
        }

        public void PrepareForRead()
        {
            FinishedReading = false;
            DatasourcePrepareForRead();
        }

        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }

        /// <summary>
        /// There is no FinishedReading check here; what a call after the end returns is up to the
        /// subclass.
        /// </summary>
        public IEnumerable<object> ReadNextData(int Portion)
        {
            return DatasourceReadNextData(Portion);
        }

        //C# keeps the name Finalize for destructors
        public void FinalizeDatasource()
        {
            DatasourceFinalize();
        }

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract void DatasourcePrepareForPreview(int PreviewSize);
        protected abstract void DatasourcePrepareForRead();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();

        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            if (null != OnLog)
            {
                OnLog(this, new DatasourceLogEventArgs { Level = Level, Message = Message });
            }
        }

        protected void fireProgressInfo(string Message, int Progress, int? TotalRecords)
        {
            if (null != OnProgressInfo)
            {
                // TotalRecords stays null when the subclass does not know the total; the COM
                // wrapper turns that into -1.
                OnProgressInfo(this, new DatasourceProgressInfoEventArgs { Message = Message, Progress = Progress, TotalRecords = TotalRecords });
            }
        }

        protected void fireDatasourceEndpointProgressInfo(int Progress, int? TotalRecords = null)
        {
            if (null != OnEndpointProgressInfo)
            {
                OnEndpointProgressInfo(this, new DatasourceEndpointProgressInfoEventArgs { Progress = Progress, TotalRecords = TotalRecords });
            }
        }
    }
}
