/*
 * Writes an exception report to a fixed log file path. The writer does not append, so each report
 * replaces the one before it.
 */
using System;
using System.IO;

namespace GARSANO.Peakjuggler.Utils.Output
{
    public class ExceptionReporter
    {
        public static void ReportError(Exception e, string additionalInformation)
        {
            var errorStream = new StreamWriter(@"C:\ProgramData\Thermo\Proteome Discoverer 2.1\Logs\PJ_error.txt");
            errorStream.WriteLine(DateTime.Now.ToString("G"));
            errorStream.WriteLine(e.Message);
            errorStream.WriteLine(e.StackTrace);
            if (e.InnerException != null)
                errorStream.WriteLine("\n Inner Exception:\n" + e.InnerException.Message + "\n" + e.InnerException.StackTrace);
            errorStream.WriteLine(additionalInformation);
            errorStream.Flush();
            errorStream.Close();
        }
    }
}
