using System;

namespace Vector.DaVinci.Workflow.Logging
{
    /// <summary>
    /// The logger that scripts write to.
    /// </summary>
    public sealed class WorkflowLogging
    {
        /// <summary>
        /// Messages at or below this level are written.
        /// </summary>
        public int VerbosityThreshold { get; set; }

        /// <summary>
        /// Writes the message to the console if its level is at or below the threshold.
        /// </summary>
        /// <param name="level">Level of the message.</param>
        /// <param name="message">The message.</param>
        public void Log(int level, string message)
        {
            // A lower level means more important. With a threshold of 2, levels 2 and below are
            // written.
            if (level <= VerbosityThreshold)
            {
                Console.WriteLine(message);
            }
        }
    }
}
