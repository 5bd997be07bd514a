/*
 * A command-line sample that runs one ScanManager job, chosen by the first argument. It fills that
 * job's parameter object from the Name=Value arguments and prints progress and results to the
 * console. Asynchronous jobs report through events, so the main thread waits on an event that the
 * completion handler sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IXVEVO.SUDFClient;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;

// Usage: ScanExample <update|custom|status|printer|printer-local|printer-status> [Name=Value ...]
// e.g.   ScanExample update SysId=8A7E OS=W1164_23H2
//        ScanExample custom SysId=8A7E GUIDList=guid1,guid2
//        ScanExample printer ProductNumber=X1Y23Z
internal static class Program
{
    private static int Main(string[] args)
    {
        string job = args.FirstOrDefault();
        var manager = new ScanManager();
        var done = new ManualResetEvent(false);
        manager.ScanProgressChanged += (s, e) => Console.WriteLine(e.ScanEventDetails);
        manager.RunCompleted += (s, e) =>
        {
            // The results are printed even when Error is set.
            if (e.Error != null)
                Console.WriteLine("Error: " + e.Error.Message);
            Print(e.ScanResult);
            // This releases the WaitOne below. It comes after printing, so the process cannot exit
            // before the output is written.
            done.Set();
        };

        switch (job)
        {
            case "update": manager.ScanSUDFUpdateAsync(Build<SUDFParams>(args)); break;
            case "custom": manager.ScanSUDFCustomAsync(Build<CustomScanParams>(args)); break;
            case "status": manager.ScanUpdateStatusAsync(Build<CustomScanParams>(args)); break;
            case "printer": manager.ScanPrinterUpdateAsync(Build<PrinterParams>(args)); break;
            case "printer-status": manager.ScanPrinterUpdateStatusAsync(Build<PrinterParams>(args)); break;
            // This job returns its results directly, so it prints them and exits without waiting.
            case "printer-local":
                Print(manager.ScanPrinterUpdateLocally(Build<PrinterParams>(args)));
                return 0;
            default:
                // A missing or unknown job name prints usage and exits with 2.
                Console.WriteLine("usage: ScanExample <update|custom|status|printer|printer-local|printer-status> [Name=Value ...]");
                return 2;
        }
        done.WaitOne();
        return 0;
    }

    // Sets each Name=Value argument on the property of that name; GUIDList takes a comma-separated list.
    private static T Build<T>(string[] args) where T : new()
    {
        var p = new T();
        foreach (string arg in args.Skip(1))
        {
            // Only the first '=' splits, so later ones stay in the value: "SysId=a=b" sets SysId
            // to "a=b".
            string[] pair = arg.Split(new[] { '=' }, 2);
            var property = typeof(T).GetProperty(pair[0]);
            // A name that matches no public property, or an argument without '=', throws and ends
            // the program.
            if (property == null || pair.Length < 2)
                throw new ArgumentException("Unknown argument: " + arg);
            object value = pair[0] == "GUIDList" ? pair[1].Split(',').ToList() : (object)pair[1];
            property.SetValue(p, value);
        }
        return p;
    }

    private static void Print(List<IScanResult> results)
    {
        // A null result list prints as "0 result(s)".
        Console.WriteLine((results?.Count ?? 0) + " result(s)");
        foreach (var r in results ?? new List<IScanResult>())
        {
            // Update results show their numeric Status as an InstallStatus name, for example 1 as
            // Installed. Results of other types are not listed.
            if (r is SUDFUpdateResult u)
                Console.WriteLine($"{u.GUID}  {u.Title}  {u.Version}  Status={(InstallStatus)u.Status}");
            else if (r is SwlsObject p)
                Console.WriteLine($"{p.GUID}  {p.Title}  {p.Version}  Status={p.Status}");
        }
    }
}
