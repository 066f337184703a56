/*
 * Exposes FreshdeskSimpleDatasource to COM clients under the ProgId Freshdesk. It passes a new
 * instance to ConvertIDatasourceToDelphiComDll and raises events through the declared source
 * interface.
 */
using BravaLor.Datasources.DelphiComDll;
using BravaLor.Datasources.RUS2015.Interface;
using System;
using System.Runtime.InteropServices;
using System.Web;

namespace BravaLor.Datasources.Freshdesk.DelphiComDll
{
    [Guid("F5A9399A-5407-4266-BEA2-E4FF11ED2D00"), ProgId("Freshdesk"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(BravaLor.Datasources.DelphiComDll.Interface.IDatasourceDelphiComDllEvents))]
    [ComVisible(true)]
    public class FreshdeskDatasourceDelphiComDll : ConvertIDatasourceToDelphiComDll
    {
        public FreshdeskDatasourceDelphiComDll() : base(new Freshdesk.RUS2015.FreshdeskSimpleDatasource()) { }
    }
}
