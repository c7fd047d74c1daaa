using System.IO.Compression;
using System.ServiceProcess;

namespace MTRTroubleshooter
{
    /// <summary>
    /// The outcome of a single repair action. The command-line run prints Message only when Success
    /// is false.
    /// </summary>
    public class RepairResult
    {
        public bool Success { get; set; }
        public string ActionName { get; set; }
        public string Message { get; set; }

        public RepairResult(string actionName, bool success, string message)
        {
            ActionName = actionName;
            Success = success;
            Message = message;
        }
    }
}
