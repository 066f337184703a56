/*
 * Wraps an IDatasource so a COM client can drive it: each interface method forwards to the wrapped
 * datasource, and results that are objects or sequences are returned as JSON strings made with
 * Newtonsoft.Json. The constructor subscribes to the wrapped datasource's log and progress events.
 * It raises them again through the plain delegate events, with the enum level turned into an int
 * and a missing total into -1.
 */
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll
{
    [ComVisible(false)]
    public delegate void DatasourceLogDelegate(int Level, string Message);
    [ComVisible(false)]
    public delegate void DatasourceProgressInfoDelegate(string Message, int Progress, int TotalRecords);

    /// <summary>
    /// ClassInterfaceType.None exposes no class interface of its own, so COM clients reach the
    /// class only through IDatasourceDelphiComDll.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class ConvertIDatasourceToDelphiComDll : IDatasourceDelphiComDll
    {
        private readonly IDatasource _datasource;

        //Raised again for COM through IDatasourceDelphiComDllEvents
        public event DatasourceLogDelegate OnLog;
        public event DatasourceProgressInfoDelegate OnProgressInfo;

        public ConvertIDatasourceToDelphiComDll(IDatasource Datasource)
        {
            _datasource = Datasource;
            _datasource.OnLog += datasource_OnLog;
            _datasource.OnProgressInfo += datasource_OnProgressInfo;
        }

        public bool FinishedReading { get { return _datasource.FinishedReading; } }

        public string GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return JsonConvert.SerializeObject(_datasource.GetInfo(JsonDatasourceGetInfoRequest));
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return _datasource.Initialize(JsonDatasourceSettings, FullImport);
        }

        public string AutoCreateFields()
        {
            return JsonConvert.SerializeObject(_datasource.AutoCreateFields());
        }

        public void PrepareForPreview(int PreviewSize)
        {
            _datasource.PrepareForPreview(PreviewSize);
        }

        public void PrepareForRead()
        {
            _datasource.PrepareForRead();
        }

        public int GetTotalRecords()
        {
            return _datasource.GetTotalRecords();
        }

        public string ReadNextData(int Portion)
        {
            // Serializing enumerates the sequence, so a lazily built result is read from its
            // source inside this call, and any failure there surfaces here.
            return JsonConvert.SerializeObject(_datasource.ReadNextData(Portion));
        }

        public void FinalizeDatasource()
        {
            _datasource.FinalizeDatasource();
        }

        private void datasource_OnLog(object sender, DatasourceLogEventArgs e)
        {
            if (null != OnLog)
            {
                // The enum becomes an int: Debug is 0 and Error is 1.
                OnLog((int)e.Level, e.Message);
            }
        }

        private void datasource_OnProgressInfo(object sender, DatasourceProgressInfoEventArgs e)
        {
            if (null != OnProgressInfo)
            {
                // A null total, meaning unknown, is sent as -1.
                OnProgressInfo(e.Message, e.Progress, e.TotalRecords.GetValueOrDefault(-1));
            }
        }
    }
}
