/*
 * Base for jobs with two log helpers. Debug text goes to the debugger output, and errors go to the
 * console in red with the exception message.
 */
using System.Diagnostics;
using DORDEBEXWCS_Core.Helper;

namespace DORDEBEXWCS_QuartzJob
{
    public abstract class JobBase
    {
        public void WriteDebug(string jobName, string message)
        {
            Debug.WriteLine($"{jobName}: {message}");
        }

        public void WriteError(string jobName, string message, Exception ex)
        {
            ConsoleHelper.WriteErrorLine($"{jobName}: {message} {ex.Message}", ConsoleColor.Red);
        }
    }
}
