// Stand-in for the report program HPSFReport.exe that Session.SendReport loads: instead of
// sending the report, SendReportAsync appends page and query as one line to the file named by
// HPSFREPORT_FILE, else to HPSFReport.log beside this program.
using System;
using System.IO;
using System.Threading.Tasks;

namespace HPSFReport
{
    public class ReportEngine
    {
        public Task SendReportAsync(string page, string query)
        {
            var file = Environment.GetEnvironmentVariable("HPSFREPORT_FILE");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(ReportEngine).Assembly.Location), "HPSFReport.log");
            }
            File.AppendAllText(file, page + query + Environment.NewLine);
            return Task.CompletedTask;
        }

        public static void Main()
        {
        }
    }
}
