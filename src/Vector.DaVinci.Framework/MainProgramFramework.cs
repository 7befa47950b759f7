using System;
using System.Diagnostics;
using System.IO;

using Vector.DaVinci.Workflow.ErrorHandling;

namespace Vector.DaVinci.Framework.Common
{
    /// <summary>
    /// Base of a command line program: banner, output writer, error store and exit codes.
    /// </summary>
    public abstract class MainProgramFramework
    {
        /// <summary>
        /// Elapsed time is measured from the last Start call.
        /// </summary>
        private static readonly Stopwatch RunTime = new Stopwatch();

        /// <summary>
        /// The error record store whose records are written when the program exits.
        /// </summary>
        protected static ErrorRecordStore ErrorHandling { get; set; }

        /// <summary>
        /// The writer that help and output go to.
        /// </summary>
        protected static TextWriter Tw
        {
            // Console.Out is read on each use, so a writer set with Console.SetOut is followed.
            get { return Console.Out; }
        }

        /// <summary>
        /// Writes the banner and notes the start time.
        /// </summary>
        /// <param name="productName">Name of the program.</param>
        /// <param name="productVersion">Version of the program.</param>
        protected static void Start(string productName, string productVersion)
        {
            RunTime.Restart();
            Tw.WriteLine("{0} {1}", productName, productVersion);
        }

        /// <summary>
        /// Writes the error records and leaves with success.
        /// </summary>
        /// <param name="verbose">Writes the number of errors and the run time, too.</param>
        /// <param name="pause">Not used: the program never waits before it exits.</param>
        /// <returns>0</returns>
        protected static int ExitProgram(bool verbose, bool pause)
        {
            // Records are written on success too. The two exits differ only in the returned code.
            WriteRecords(verbose);
            return 0;
        }

        /// <summary>
        /// Writes the error records and leaves with failure.
        /// </summary>
        /// <param name="verbose">Writes the number of errors and the run time, too.</param>
        /// <param name="pause">Not used: the program never waits before it exits.</param>
        /// <returns>1</returns>
        protected static int ExitProgramWithoutSuccess(bool verbose, bool pause)
        {
            WriteRecords(verbose);
            return 1;
        }

        /// <summary>
        /// Writes the error records and, if verbose, the closing line.
        /// </summary>
        /// <param name="verbose">Writes the number of errors and the run time, too.</param>
        private static void WriteRecords(bool verbose)
        {
            // ErrorHandling must be assigned before any exit, or this throws
            // NullReferenceException. Main assigns it right after Start.
            foreach (var record in ErrorHandling.Records)
            {
                Tw.WriteLine(record);
            }

            if (verbose)
            {
                // Example: "2 error(s), run time 1.234 s".
                Tw.WriteLine("{0} error(s), run time {1:0.000} s", ErrorHandling.NumberOfErrors, RunTime.Elapsed.TotalSeconds);
            }
        }
    }
}
