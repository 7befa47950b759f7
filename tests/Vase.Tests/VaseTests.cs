/*
 * Integration tests that start the built Vase.dll with dotnet as a child process, working in a
 * fresh temporary directory. The constructor writes the shared fixture files and Dispose deletes
 * the directory. xUnit creates a new instance for each test, so no test sees another test's files.
 * Run captures the exit code and all output, and AssertFails checks for a failing exit code and an
 * "Error <id>:" line as ErrorRecordItem.ToString formats it. One test instead uses
 * AutosarModelControl in-process and reads the shared ErrorRecordStore.Instance.
 */
using System;
using System.Diagnostics;
using System.IO;

using Vector.DaVinci.Workflow.Control.Api;
using Vector.DaVinci.Workflow.ErrorHandling;
using Xunit;

namespace Vector.DaVinci.Vase.Tests
{
    /// <summary>
    /// Runs the built Vase as its users do, on small files that each test writes.
    /// </summary>
    public sealed class VaseTests : IDisposable
    {
        /// <summary>
        /// Run uses this directory as the working directory, so relative names such as "a.arxml"
        /// given to Vase resolve here.
        /// </summary>
        private readonly string m_dir = Directory.CreateTempSubdirectory("vase").FullName;

        /// <summary>
        /// Writes a.arxml (element /Pkg/CompA) and b.arxml (element /Other/ProtoB, with references
        /// to /Pkg/CompA and /Pkg/Missing).
        /// </summary>
        public VaseTests()
        {
            // The empty DESC is here on purpose: the postfix tests check that saved copies drop
            // empty elements.
            Write("a.arxml", Arxml("Pkg", "<APPLICATION-SW-COMPONENT-TYPE><SHORT-NAME>CompA</SHORT-NAME><DESC></DESC></APPLICATION-SW-COMPONENT-TYPE>"));
            // One reference resolves to CompA in a.arxml and the other names nothing. With both
            // files loaded, the unresolved list is just ['/Pkg/Missing'].
            Write("b.arxml", Arxml("Other", "<SW-COMPONENT-PROTOTYPE><SHORT-NAME>ProtoB</SHORT-NAME>" +
                "<TYPE-TREF DEST=\"APPLICATION-SW-COMPONENT-TYPE\">/Pkg/CompA</TYPE-TREF>" +
                "<TYPE-TREF DEST=\"APPLICATION-SW-COMPONENT-TYPE\">/Pkg/Missing</TYPE-TREF></SW-COMPONENT-PROTOTYPE>"));
            // Tests that need to get past the check for a script, but are not testing the script,
            // pass this one.
            Write("ok.py", "print('ok')");
        }

        /// <summary>
        /// Deletes the files of the test.
        /// </summary>
        public void Dispose()
        {
            // The recursive delete also removes copies that Vase writes, such as a_new.arxml.
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// An AUTOSAR 4 file with one package that holds the given elements.
        /// </summary>
        private static string Arxml(string package, string elements)
        {
            // The root must be AUTOSAR in this namespace or the domain will not load the file.
            // Paths are built from SHORT-NAMEs: CompA sits in package Pkg, so it is found as
            // "/Pkg/CompA".
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><AUTOSAR xmlns=\"http://autosar.org/schema/r4.0\"><AR-PACKAGES><AR-PACKAGE>" +
                "<SHORT-NAME>" + package + "</SHORT-NAME><ELEMENTS>" + elements + "</ELEMENTS></AR-PACKAGE></AR-PACKAGES></AUTOSAR>";
        }

        /// <summary>
        /// Writes a file into the test's directory.
        /// </summary>
        private void Write(string name, string text)
        {
            // Names with a slash, such as "mods/first.py", land in subdirectories, which must
            // already exist.
            File.WriteAllText(Path.Combine(m_dir, name), text);
        }

        /// <summary>
        /// Runs Vase in the test's directory.
        /// </summary>
        /// <returns>The exit code and what Vase printed.</returns>
        private (int ExitCode, string Output) Run(string ironPythonPath, params string[] args)
        {
            // Both streams are redirected so the test can read errors as well as normal output.
            var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = m_dir, RedirectStandardOutput = true, RedirectStandardError = true };
            // Vase.dll is expected next to the test assembly.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Vase.dll"));
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            // Most calls pass null. The import test passes a directory list and checks that
            // modules are found through it.
            startInfo.Environment["IRONPYTHONPATH"] = ironPythonPath;
            using (var process = Process.Start(startInfo))
            {
                // stderr is read asynchronously while stdout is read to the end, so a child that
                // fills one pipe cannot block while the test waits on the other. Stderr text is
                // appended after stdout, not interleaved with it.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                // The wait comes after both streams reach their end, and ExitCode is valid only
                // once the process has exited.
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Reads a file of the test's directory.
        /// </summary>
        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(m_dir, name));
        }

        /// <summary>
        /// Runs Vase and checks that it fails with the given error.
        /// </summary>
        /// <returns>What Vase printed.</returns>
        private string AssertFails(string errorId, params string[] args)
        {
            // Passing the output as the assert message shows what Vase printed whenever the exit
            // code check fails.
            var (exitCode, output) = Run(null, args);
            Assert.True(exitCode > 0, output);
            Assert.Contains("Error " + errorId + ":", output);
            return output;
        }

        [Fact]
        public void HelpShowsUsage()
        {
            // Help is the one case expected to print usage and still exit with 0.
            var (exitCode, output) = Run(null, "-h");
            Assert.Equal(0, exitCode);
            Assert.Contains("Usage: Vase <options>", output);
            Assert.Contains("--arxml=<filename>", output);
        }

        [Fact]
        public void CommandLineErrorsAreReported()
        {
            // An unknown parameter fails the run and also prints the usage text.
            var (exitCode, output) = Run(null, "-y", "ok.py", "-x");
            Assert.True(exitCode > 0);
            Assert.Contains("Error VasePar00026: Unknown command line parameter: -x", output);
            Assert.Contains("Usage: Vase <options>", output);

            // Each call leaves out or doubles one part. A model without a script fails, -y
            // combined with -y1 fails, -p given twice fails, and an argument file that cannot be
            // read fails.
            AssertFails("VasePar00043", "-a", "a.arxml");
            AssertFails("VasePar00042", "-y", "ok.py", "-y1", "ok.py");
            AssertFails("VasePar00028", "-y", "ok.py", "-p", "one", "-p", "two");
            AssertFails("VaseArgParsingFailedTransformFile", "-y", "ok.py", "@missing.txt");
        }

        [Fact]
        public void ScriptSeesModelOverAllFilesGivenLongAndFromArgumentFile()
        {
            Write("show.py", "print(model.Find('/Pkg/CompA').ShortName, model.Find('/Other/ProtoB').ShortName, list(model.UnresolvedReferences))");
            // The blank line is skipped. "--python=show.py" is split at '=' into "--python", "="
            // and "show.py", and the long form --arxml on the real command line is split the same
            // way.
            Write("args.txt", "-a\na.arxml\n\n--python=show.py\n");

            // The files come from two places, in the order b then a, and the script still sees one
            // model over both.
            var (exitCode, output) = Run(null, "--arxml=b.arxml", "@args.txt");

            Assert.Equal(0, exitCode);
            Assert.Contains("CompA ProtoB ['/Pkg/Missing']", output);
        }

        [Fact]
        public void BadModelFilesFail()
        {
            // The first file is not XML at all; the second is XML but has the wrong root.
            Write("text.arxml", "not xml");
            Write("other.arxml", "<root/>");

            AssertFails("MissingInputError", "-a", "missing.arxml", "-y", "ok.py");
            AssertFails("InputError", "-a", "text.arxml", "-y", "ok.py");
            // "<root/>" loads as XML but has no AUTOSAR root, so the domain raises a message and
            // does not throw.
            AssertFails("DomainError", "-a", "other.arxml", "-y", "ok.py");
        }

        [Fact]
        public void ScriptsRunInTheirOrderOnOneModel()
        {
            Write("rename.py", "model.Find('/Pkg/CompA').ShortName = 'CompX'\nprint('first')");
            Write("read.py", "print('second', model.Find('/Pkg/CompX').ShortName)");

            // -y2 comes before -y1 on the command line, yet rename.py runs first, which shows that
            // the number sets the order, not the position.
            var (exitCode, output) = Run(null, "-a", "a.arxml", "-y2", "read.py", "-y1", "rename.py");

            Assert.Equal(0, exitCode);
            // "second CompX" shows that read.py sees the rename done by the earlier script, so
            // both scripts run on one model.
            Assert.Contains("first" + Environment.NewLine + "second CompX", output);
        }

        [Fact]
        public void BrokenScriptsFailWithThePythonError()
        {
            Write("syntax.py", "def f(:");
            Write("raise.py", "raise ValueError('boom')");

            AssertFails("VaseArgParsingFailedPythonCompilation", "-y", "syntax.py");
            // The execution error's output carries the Python exception type and text.
            Assert.Contains("ValueError: boom", AssertFails("VaseArgParsingFailedPythonExecution", "-y", "raise.py"));
        }

        [Fact]
        public void UserVariablesAndDefinesAreNamesInTheScript()
        {
            // The comment node in the file is accepted and does not count as an unexpected node.
            Write("vars.xml", "<variables><!-- note --><variable name='alpha' value='1'/><variable name='beta' value='two'/></variables>");
            Write("vars.py", "print(alpha, beta, gamma, delta)");

            // "gamma#x=y" does not start with "-", so it is not split at '='. "--define=delta#4"
            // is split at its first '=', which leaves the define "delta#4".
            var (exitCode, output) = Run(null, "-u", "vars.xml", "-d", "gamma#x=y", "--define=delta#4", "-y", "vars.py");

            Assert.Equal(0, exitCode);
            Assert.Contains("1 two x=y 4", output);
        }

        [Fact]
        public void BadUserVariableFilesFail()
        {
            Write("empty.xml", "<variables><variable name='alpha' value=''/></variables>");
            Write("twice.xml", "<variables><variable name='alpha' value='1'/><variable name='alpha' value='2'/></variables>");
            Write("schema.xml", "<variables><thing/></variables>");

            AssertFails("VaseUserVarXmlEmptyValueAttribute", "-u", "empty.xml", "-y", "ok.py");
            AssertFails("VaseUserVarXmlAlreadyAsedAttributeName", "-u", "twice.xml", "-y", "ok.py");
            AssertFails("VaseUserVarXmlSchemaError", "-u", "schema.xml", "-y", "ok.py");
            AssertFails("VaseUserVarXmlFileninameNullId2", "-u", "missing.xml", "-y", "ok.py");
        }

        [Fact]
        public void BadDefinesFail()
        {
            Write("vars.xml", "<variables><variable name='alpha' value='1'/></variables>");

            // The first three cases fail in turn on a missing '#', an empty name and an empty
            // value. The last one fails because alpha is already defined in vars.xml.
            AssertFails("VaseArgParsingFailedCmdLineSymbolDef_ErrMsg1", "-d", "nohash", "-y", "ok.py");
            AssertFails("VaseArgParsingFailedCmdLineSymbolDef_ErrMsg2", "-d", "#value", "-y", "ok.py");
            AssertFails("VaseArgParsingFailedCmdLineSymbolDef_ErrMsg3", "-d", "name#", "-y", "ok.py");
            AssertFails("VaseArgParsingFailedCmdLineSymbolDef_ErrMsg4", "-u", "vars.xml", "-d", "alpha#2", "-y", "ok.py");
        }

        [Fact]
        public void ScriptsImportFromSearchPathAndIronPythonPath()
        {
            Directory.CreateDirectory(Path.Combine(m_dir, "mods"));
            Directory.CreateDirectory(Path.Combine(m_dir, "env"));
            Write("mods/first.py", "NAME = 'from -s'");
            Write("env/second.py", "NAME = 'from IRONPYTHONPATH'");
            Write("import.py", "import first, second\nprint(first.NAME, second.NAME)");

            // The list starts with a directory that does not exist, and the import from env must
            // still succeed.
            var (exitCode, output) = Run("/nowhere;" + Path.Combine(m_dir, "env"), "-s", "mods", "-y", "import.py");

            Assert.Equal(0, exitCode);
            Assert.Contains("from -s from IRONPYTHONPATH", output);
        }

        [Fact]
        public void LoggerWritesLevelsUpToTheThreshold()
        {
            Write("log.py", "logger.Log(1, 'level 1')\nlogger.Log(2, 'level 2')\nlogger.Log(3, 'level 3')");

            // With threshold 2, levels 1 and 2 are written and level 3 is not, since Log writes
            // only when the level is at or below the threshold.
            var (exitCode, output) = Run(null, "-l", "2", "-y", "log.py");
            Assert.Equal(0, exitCode);
            Assert.Contains("level 1" + Environment.NewLine + "level 2", output);
            Assert.DoesNotContain("level 3", output);

            // Without -l, none of the levels 1 to 3 is written.
            Assert.DoesNotContain("level", Run(null, "-y", "log.py").Output);
            AssertFails("VaseArgParsingFailedLogVerbosity", "-l", "x", "-y", "log.py");
        }

        [Fact]
        public void VerboseWritesErrorCountAndRunTime()
        {
            Assert.Matches(@"0 error\(s\), run time \d+\.\d+ s", Run(null, "-v", "-y", "ok.py").Output);
            // Without a script one error is recorded, and the verbose line still reports it on the
            // failing exit.
            Assert.Matches(@"1 error\(s\), run time", Run(null, "-v", "-a", "a.arxml").Output);
        }

        [Fact]
        public void PostfixSavesOnlyTheChangedCopyStrippedOfEmptyElements()
        {
            string a = Read("a.arxml"), b = Read("b.arxml");
            Write("rename.py", "model.Find('/Pkg/CompA').ShortName = 'CompNew'\nprint(list(model.UnresolvedReferences))");

            var (exitCode, output) = Run(null, "-a", "a.arxml", "-a", "b.arxml", "-p", "new", "-y", "rename.py");

            Assert.Equal(0, exitCode);
            // The rename does not update b's reference, so '/Pkg/CompA' becomes unresolved next to
            // '/Pkg/Missing'.
            Assert.Contains("['/Pkg/CompA', '/Pkg/Missing']", output);
            Assert.Contains("<SHORT-NAME>CompNew</SHORT-NAME>", Read("a_new.arxml"));
            Assert.DoesNotContain("DESC", Read("a_new.arxml"));
            // b.arxml was not changed, so no b_new copy is written, and both originals stay byte
            // for byte the same.
            Assert.False(File.Exists(Path.Combine(m_dir, "b_new.arxml")));
            Assert.Equal(a, Read("a.arxml"));
            Assert.Equal(b, Read("b.arxml"));
        }

        [Fact]
        public void PostfixReportsSavedCopyThatBreaksTheSchema()
        {
            Write("rename.py", "model.Find('/Pkg/CompA').ShortName = '9 bad'");

            AssertFails("SchemaValidatationError", "-a", "a.arxml", "-p", "new", "-y", "rename.py");
            // The copy is on disk with the bad name even though the run fails on the schema check.
            Assert.Contains("<SHORT-NAME>9 bad</SHORT-NAME>", Read("a_new.arxml"));
        }

        [Fact]
        public void ModelControlSavesChangedFilesAsALibrary()
        {
            string b = Path.Combine(m_dir, "b.arxml");
            var control = new AutosarModelControl();
            // Without a postfix, this in-process use saves back to the loaded paths themselves.
            control.LoadFiles(new[] { Path.Combine(m_dir, "a.arxml"), b });

            control.Model.Find("/Pkg/CompA").ShortName = "CompNew";
            control.Save();

            // The unresolved list is still correct when read after Save.
            Assert.Equal(new[] { "/Pkg/CompA", "/Pkg/Missing" }, control.UnresolvedReferences);
            Assert.Contains("<SHORT-NAME>CompNew</SHORT-NAME>", Read("a.arxml"));
            Assert.DoesNotContain("DESC", Read("a.arxml"));
            // After Save the unchanged b.arxml no longer exists.
            Assert.False(File.Exists(b));
            // This reads the process-wide store. Vase runs in child processes, so their records
            // never reach it.
            Assert.Equal(0, ErrorRecordStore.Instance.NumberOfErrors);
        }

        [Fact]
        public void WithoutPostfixNoFileIsWritten()
        {
            string a = Read("a.arxml");
            Write("rename.py", "model.Find('/Pkg/CompA').ShortName = 'CompNew'");

            Assert.Equal(0, Run(null, "-a", "a.arxml", "-y", "rename.py").ExitCode);
            Assert.Equal(a, Read("a.arxml"));
            // Four files are a.arxml, b.arxml, ok.py and rename.py; any written copy would raise
            // the count.
            Assert.Equal(4, Directory.GetFiles(m_dir).Length);
        }
    }
}
