//Stand-in for the Delphi program: does its part with the COM class, calling its interface directly.
using BravaLor.Datasources.Freshdesk.DelphiComDll;
using System;

namespace BravaLor.Datasources.Examples.DelphiHost
{
    public class DelphiHost
    {
        /// <summary>
        /// Number of records asked for in each ReadNextData call of the full read, which repeats
        /// until FinishedReading turns true.
        /// </summary>
        private const int constPortion = 50;

        //Usage: DelphiHost <settings JSON> [preview size]
        public static int Main(string[] args)
        {
            var datasource = new FreshdeskDatasourceDelphiComDll();
            // Handlers are attached before any call, so log and progress events raised during
            // Initialize and the reads are printed too.
            datasource.OnLog += (Level, Message) => Console.WriteLine("OnLog {0}: {1}", Level, Message);
            datasource.OnProgressInfo += (Message, Progress, TotalRecords) => Console.WriteLine("OnProgressInfo: {0} {1}/{2}", Message, Progress, TotalRecords);
            try
            {
                Console.WriteLine("GetInfo: " + datasource.GetInfo("{}"));
                // The settings JSON comes from the first argument, or is null when none is given;
                // FullImport is always true here.
                Console.WriteLine("Initialize: " + datasource.Initialize(args.Length > 0 ? args[0] : null, true));
                Console.WriteLine("AutoCreateFields: " + datasource.AutoCreateFields());

                if (args.Length > 1)
                {
                    // A second argument switches to preview: one ReadNextData of that size and no
                    // FinishedReading loop. A value that is not a number makes int.Parse throw,
                    // and the catch turns that into exit code 1.
                    int previewSize = int.Parse(args[1]);
                    datasource.PrepareForPreview(previewSize);
                    Console.WriteLine("Preview: " + datasource.ReadNextData(previewSize));
                }
                else
                {
                    datasource.PrepareForRead();
                    Console.WriteLine("GetTotalRecords: " + datasource.GetTotalRecords());
                    while (!datasource.FinishedReading)
                    {
                        Console.WriteLine("ReadNextData: " + datasource.ReadNextData(constPortion));
                    }
                }
                // Reached only when every step succeeded; any exception skips it and goes to the
                // catch.
                datasource.FinalizeDatasource();
                return 0;
            }
            catch (Exception error)
            {
                Console.WriteLine("Error: " + error.Message);
                return 1;
            }
        }
    }
}
