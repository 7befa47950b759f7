using System;
using System.IO;
using System.Linq;

namespace Vector.DaVinci.Framework.Common
{
    /// <summary>
    /// A new temporary file, deleted on dispose if still there.
    /// </summary>
    public sealed class TempFile : IDisposable
    {
        public string TempFilePath { get; private set; }

        /// <summary>
        /// Creates the temporary file.
        /// </summary>
        public TempFile()
        {
            // Path.GetTempFileName creates an empty file under a unique name; it does not only
            // reserve a name.
            TempFilePath = Path.GetTempFileName();
        }

        /// <summary>
        /// Deletes the temporary file if it is still there.
        /// </summary>
        public void Dispose()
        {
            // Dispose may run after the file was moved or deleted, and may run more than once.
            if (File.Exists(TempFilePath))
            {
                File.Delete(TempFilePath);
            }
        }
    }

    /// <summary>
    /// String helpers.
    /// </summary>
    public static class StringUtilities
    {
        /// <summary>
        /// Joins a directory and the parts below it with the directory separator.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="parts">The parts below it.</param>
        /// <returns>The joined path.</returns>
        public static string AppendWithBackslash(string directory, params string[] parts)
        {
            // Uses the platform separator despite the method name, and trims nothing: "C:\a" with
            // "b", "c" gives "C:\a\b\c".
            return string.Join(Path.DirectorySeparatorChar.ToString(), new[] { directory }.Concat(parts));
        }
    }
}
