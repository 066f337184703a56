using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    //The datasource jobs in COM types: lists and objects travel as JSON strings
    [Guid("5C1D7E0B-3F4A-4D52-9A6E-2B8F1C0D7E41"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDatasourceDelphiComDll
    {
        /// <summary>
        /// Dual interface: the member order fixes the vtable layout the Delphi program binds to.
        /// Add members only at the end.
        /// </summary>
        bool FinishedReading { get; }

        string GetInfo(string JsonDatasourceGetInfoRequest);
        string Initialize(string JsonDatasourceSettings, bool FullImport);
        string AutoCreateFields();
        void PrepareForPreview(int PreviewSize);
        void PrepareForRead();
        int GetTotalRecords();
        string ReadNextData(int Portion);
        void FinalizeDatasource();
    }

    //Events the Delphi program receives; TotalRecords is -1 when unknown
    [Guid("8E2A4F61-7B3C-4E95-A1D0-6C5B9F3E2A17"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDatasourceDelphiComDllEvents
    {
        /// <summary>
        /// Level is a DatasourceLogLevel as int.
        /// </summary>
        void OnLog(int Level, string Message);
        void OnProgressInfo(string Message, int Progress, int TotalRecords);
    }
}
