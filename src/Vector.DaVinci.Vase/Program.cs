/*
 * Parses command-line options, loads AUTOSAR model files and runs user Python scripts against the
 * loaded model through an embedded IronPython engine. Main runs its stages in a fixed order: it
 * checks the arguments, reads the optional user variable file, validates the -d name#value
 * definitions, sets the logger threshold, loads the model and then compiles and runs each script.
 * Each script runs with model, the user variables, the -d symbols and logger bound in its scope.
 * Stages report problems to the shared ErrorRecordStore singleton, and Main checks its error count
 * between stages so that it can stop early with a failure exit code.
 */
using IronPython.Hosting;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

using Microsoft.Scripting.Hosting;
using Vector.DaVinci.Framework.Common;
using Vector.DaVinci.Workflow.Control.Api;
using Vector.DaVinci.Workflow.ErrorHandling;
using Vector.DaVinci.Workflow.Logging;
using System.Xml.XPath;
using System.Xml.Schema;

namespace Vector.DaVinci.Vase
{
    /// <summary>
    /// Startup, the Tw writer and the exit helpers Start, ExitProgram and ExitProgramWithoutSuccess
    /// come from MainProgramFramework; every member declared here is static.
    /// </summary>
    class Program : MainProgramFramework
    {
        /// <summary>
        /// Product name for output.
        /// </summary>
        /// <returns>Entry assembly product name.</returns>
        private static string ProductName
        {
            get
            {
                // Takes the first AssemblyTitleAttribute of the executing assembly. The result is
                // passed to Start and printed in the usage banner.
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }

                // A missing attribute or a first entry of another type gives an empty string
                // instead of an exception.
                var titleAttribute = attributes[0] as AssemblyTitleAttribute;
                if (titleAttribute == null)
                {
                    return "";
                }

                return titleAttribute.Title;
            }
        }

        /// <summary>
        /// Product version for output.
        /// </summary>
        /// <returns>Entry assembly product version.</returns>
        private static string ProductVersion
        {
            get
            {
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }

                var fileVersionAttribute = attributes[0] as AssemblyFileVersionAttribute;
                if (fileVersionAttribute == null)
                {
                    return "";
                }

                return fileVersionAttribute.Version;
            }
        }

        /// <summary>
        /// Main entry point for the Vase command line program.
        /// </summary>
        /// <param name="args">The command line arguments to Vase.</param>
        /// <returns>0 if successful, an error number greater than 0 otherwise.</returns>
        private static int Main(string[] args)
        {
            // Start the program
            Start(ProductName, ProductVersion);

            // Use the central error record store
            ErrorHandling = ErrorRecordStore.Instance;

            // outFiles collects the postfixed copies made by CopyToNewName. Every
            // HandleErrorAndLeave call receives it so those copies are deleted on failure. It
            // stays empty when no postfix is given.
            var cmdLineParser = new VaseCmdLineParser(args);
            var outFiles = new HashSet<string>();
            var userVariableXmlReader = new UserVariableXmlReader();
            var logger = new WorkflowLogging();
            // Receives the -d name/value pairs once EvaluateCommandLineSymbolDefinitions has
            // checked them; Main later binds them into every script scope.
            var commandLineSymbolDefinitions = new Dictionary<string, string>();

            try
            {
                // Parse problems reach the error store through the ReportProblem callback. An
                // exception or a failed Check prints the usage text and returns failure; outFiles
                // is still empty here, so nothing gets deleted.
                cmdLineParser.Parse(ReportProblem);
                if (!cmdLineParser.Check())
                {
                    ShowHelpBanner();
                    return HandleErrorAndLeave(outFiles, false);
                }
            }
            catch (Exception)
            {
                ShowHelpBanner();
                return HandleErrorAndLeave(outFiles, false);
            }

            // Help skips all other processing and leaves through the normal ExitProgram path after
            // the banner.
            if (cmdLineParser.HelpDefined)
            {
                ShowHelpBanner();
                return ExitProgram(cmdLineParser.VerboseDefined, false);
            }

            if (cmdLineParser.UserVarFileDefined)
            {
                // This has to run before EvaluateCommandLineSymbolDefinitions, which checks the -d
                // names against the variables read here.
                userVariableXmlReader.Read(cmdLineParser.UserVarFile);
            }

            // Check if any errors were detected:
            // - if yes: stop processing and report failure
            if (ErrorRecordStore.Instance.NumberOfErrors > 0)
            {
                // Return program failed
                return ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined, false);
            }

            // A malformed or conflicting -d definition is recorded as an error, so the check below
            // stops Main before any model is loaded.
            EvaluateCommandLineSymbolDefinitions(cmdLineParser, userVariableXmlReader, commandLineSymbolDefinitions);

            // Check if any errors were detected:
            // - if yes: stop processing and report failure
            if (ErrorRecordStore.Instance.NumberOfErrors > 0)
            {
                // Return program failed
                return ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined, false);
            }

            // A numeric -l value becomes the threshold. A missing value and a non-numeric value
            // both fall back to Int32.MinValue, the lowest possible int. The error recorded for a
            // non-numeric value stops Main at the check after model loading.
            if (cmdLineParser.LogVerbosityDefined)
            {
                int verbosityLevel;
                if (Int32.TryParse(cmdLineParser.LogVerbosity, out verbosityLevel))
                {
                    logger.VerbosityThreshold = verbosityLevel;
                }
                else
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedLogVerbosity, null, cmdLineParser.LogVerbosity));
                    logger.VerbosityThreshold = Int32.MinValue;
                }
            }
            else
            {
                logger.VerbosityThreshold = Int32.MinValue;
            }

            try
            {
                // Create an AUTOSAR model control instance
                IAutosarModelControl autosarModelControl = new AutosarModelControl();

                // InFile must actually be a HashSet<string>. Any other collection ends Main with
                // failure here, and no error record is added.
                var inFiles = cmdLineParser.InFile as HashSet<string>;
                if (inFiles == null)
                {
                    return HandleErrorAndLeave(outFiles, cmdLineParser.VerboseDefined);
                }

                // With a postfix the model is loaded from the copies, and after each script only
                // those copies are saved. Without a postfix the input files are loaded in place
                // and are not saved by this program.
                if (cmdLineParser.PostfixDefined)
                {
                    // Copy each input AUTOSAR file to a temporary new name with a postfix
                    if (!CopyToNewName(inFiles, cmdLineParser.Postfix, outFiles))
                    {
                        return HandleErrorAndLeave(outFiles, cmdLineParser.VerboseDefined);
                    }

                    autosarModelControl.LoadFiles(outFiles);
                }
                else
                {
                    // Load the AUTOSAR model files in place
                    autosarModelControl.LoadFiles(inFiles);
                }

                // Loading problems are read from the error store. An exception thrown anywhere in
                // this try block goes to the catch below, which records its message and deletes
                // the copies.
                if (ErrorRecordStore.Instance.NumberOfErrors > 0)
                {
                    return ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined, false);
                }

                // Embed the Python engine via the IronPython hosting API
                // See: "IIronPython - Hosting API": https://ironpython.codeplex.com/wikipage?title=IIronPython
                // See: "10.6 Integrating IronPython into C# Code": https://www.manning.com/books/ironpython-in-action
                var scriptEngine = Python.CreateEngine(new Dictionary<string, object>
                    {
                        { "Debug", true },
                        { "Frames", true },
                        { "Trace", true },
                        { "PrivateBinding", true }
                    });

                // Set the search paths for Python scripts used within or by Vase
                // Note: The library directory is expected to reside one directory level higher than
                // the entry assembly of Vase.
                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The executable directory is needed to build the search paths. An empty
                // directory, or one of 248 characters or more, is recorded as an error and stops
                // Main before any script runs.
                if (string.IsNullOrEmpty(exePath))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedExePath, new object[] { null }));
                }
                else if (exePath.Length >= 248)
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingWinApiLimitTriggered, null, exePath));
                }

                if (ErrorRecordStore.Instance.NumberOfErrors > 0)
                {
                    return ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined, false);
                }

                // This must run before any script is compiled, so that imports inside the scripts
                // resolve against these directories.
                SetSearchPath(scriptEngine, cmdLineParser, exePath);

                // Iterate over each Python script that is provided by the user on the Vase command line
                // scriptFile: Complete path to a Python script provided by the user on the Vase command line (may be relative or absolute)
                foreach (string scriptFile in cmdLineParser.ScriptFiles())
                {
                    // Empty entries in the script list are skipped without an error.
                    if (string.IsNullOrEmpty(scriptFile))
                    {
                        continue;
                    }

                    // This check runs at the start of each iteration, so an execution error
                    // recorded for one script keeps the following scripts from running.
                    if (ErrorRecordStore.Instance.NumberOfErrors > 0)
                    {
                        return ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined, false);
                    }

                    // Compile the Python script
                    ScriptSource scriptSource = scriptEngine.CreateScriptSourceFromFile(scriptFile);
                    // A compilation failure is recorded with the engine's formatted Python error
                    // text and ends Main at once, deleting any postfixed copies.
                    CompiledCode compiledPythonScript;
                    try
                    {
                        compiledPythonScript = scriptSource.Compile();
                    }
                    catch (Exception pythonCompilationException)
                    {
                        string pythonCompilationError = scriptEngine.GetService<ExceptionOperations>().FormatException(pythonCompilationException);
                        ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedPythonCompilation, null, scriptFile, pythonCompilationError));
                        return HandleErrorAndLeave(outFiles, cmdLineParser.VerboseDefined);
                    }

                    // Execute the Python script
                    // Set the variables to reference in the Python script (see below)
                    var scriptScope = compiledPythonScript.DefaultScope;

                    // The "model" symbol refers to the IAutosarModelControl.Model property
                    scriptScope.SetVariable("model", autosarModelControl.Model);

                    // Make the user variables accessible for Python
                    foreach (var pair in userVariableXmlReader.UserVariables)
                    {
                        // Variables are bound in this order: model, then user variables, then -d
                        // symbols, then logger. A user variable named "model" therefore replaces
                        // the model, while "logger" always ends up as the WorkflowLogging
                        // instance.
                        scriptScope.SetVariable(pair.Key, pair.Value);
                    }

                    // A -d name that repeats a user variable name has already stopped Main, so
                    // these two loops never bind the same name in a run that reaches this point.
                    foreach (var pair in commandLineSymbolDefinitions)
                    {
                        scriptScope.SetVariable(pair.Key, pair.Value);
                    }

                    // The "logger" symbol refers to the WorkflowLogging instance made available to Vase
                    scriptScope.SetVariable("logger", logger);

                    // Execute compiled Python script
                    try
                    {
                        // Each script has its own default scope, but every script receives the
                        // Model of the same autosarModelControl instance.
                        compiledPythonScript.Execute();
                        if (cmdLineParser.PostfixDefined)
                        {
                            // In postfix mode the model is saved after each script that runs
                            // without an exception, and this writes to the copies passed to
                            // LoadFiles above.
                            autosarModelControl.Save();
                        }
                    }
                    catch (Exception pythonScriptException)
                    {
                        // A runtime Python error is recorded but does not return here. The loop's
                        // error check stops any later scripts and Main ends with failure; on this
                        // path the postfixed copies are not deleted.
                        string pythonExecutionError = scriptEngine.GetService<ExceptionOperations>().FormatException(pythonScriptException);
                        ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedPythonExecution, null, pythonExecutionError));
                    }
                }
            }
            catch (Exception e)
            {
                // Catches exceptions from model loading, the engine, saving and anything else in
                // the try block not caught inside the loop.
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedAutosarFiles, null, e.Message));
                return HandleErrorAndLeave(outFiles, cmdLineParser.VerboseDefined);
            }

            // Errors recorded by script execution are caught here; otherwise Main exits
            // successfully.
            if (ErrorRecordStore.Instance.NumberOfErrors > 0)
            {
                return ExitProgramWithoutSuccess(cmdLineParser.VerboseDefined, false);
            }

            return ExitProgram(cmdLineParser.VerboseDefined, false);
        }

        /// <summary>
        /// Set user variables as set in the command line.
        /// </summary>
        /// <param name="cmdLineParser"></param>
        /// <param name="userVariableXmlReader"></param>
        /// <param name="commandLineSymbolDefinitions"></param>
        private static void EvaluateCommandLineSymbolDefinitions(VaseCmdLineParser cmdLineParser, UserVariableXmlReader userVariableXmlReader, IDictionary<string, string> commandLineSymbolDefinitions)
        {
            // Each -d entry must have the form name#value, so "speed#100" yields speed → "100".
            // Problems are recorded as errors rather than thrown, and Main stops after this method
            // if any was recorded.
            foreach (var symbolDefinition in cmdLineParser.Define)
            {
                if(string.IsNullOrEmpty(symbolDefinition))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg8, new object[] { null }));
                    continue;
                }

                string[] parts = symbolDefinition.Split('#');

                // An entry with no '#', such as "speed", has one part and is skipped. An entry
                // with several, such as "a#b#c", records the error but still adds a → "b" and
                // drops the rest.
                if (parts.Length != 2)
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg1, null, symbolDefinition));
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                }

                // An empty name or value, as in "#5" or "speed#", is recorded as an error, but the
                // pair is still added.
                if (string.IsNullOrEmpty(parts[0]))
                { 
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg2, null, symbolDefinition));
                }

                if (string.IsNullOrEmpty(parts[1]))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg3, null, symbolDefinition));
                }

                // Command-line symbols may not reuse a name from the user variable file. The
                // conflict is recorded, and the pair is still added.
                if (userVariableXmlReader.UserVariables.ContainsKey(parts[0]))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg4, null, parts[0]));
                }

                commandLineSymbolDefinitions.Add(parts[0], parts[1]);
            }
        }

        /// <summary>
        /// Set IronPython search paths.
        /// </summary>
        /// <param name="scriptEngine"></param>
        /// <param name="cmdLineParser"></param>
        /// <param name="exePath"></param>
        private static void SetSearchPath(ScriptEngine scriptEngine, VaseCmdLineParser cmdLineParser, string exePath)
        {
            // New entries are appended to the engine's current paths in this order: the executable
            // directory, the library directory, each -s path, then each IRONPYTHONPATH entry.
            var searchPaths = scriptEngine.GetSearchPaths();
            searchPaths.Add(exePath);
            // For an exePath of "C:\tool\bin", this turns "C:\tool\bin/../<LibDir>" into
            // "C:\tool\<LibDir>".
            searchPaths.Add(Path.GetFullPath(string.Format("{0}/../{1}", exePath, VaseSymbols.LibDir)));

            foreach (var searchPathItem in cmdLineParser.SearchPath)
            {
                // Empty -s entries are skipped.
                if (string.IsNullOrEmpty(searchPathItem))
                {
                    continue;
                }

                searchPaths.Add(searchPathItem);

            }
            foreach (var s in ContentsOfIronPythonPath())
            {
                // Skips the empty pieces that an IRONPYTHONPATH containing ";;" or a trailing ';'
                // produces.
                if (string.IsNullOrEmpty(s))
                {
                    continue;
                }

                searchPaths.Add(s);
            }

            // The updated list has to be written back with SetSearchPaths before the engine uses
            // it.
            scriptEngine.SetSearchPaths(searchPaths);
        }

        /// <summary>
        /// Copy the input Autosar files to new names with a postfix.
        /// </summary>
        /// <param name="inFiles"></param>
        /// <param name="postfix"></param>
        /// <param name="renamedFiles">Output: Renamed files</param>
        /// <returns></returns>
        private static bool CopyToNewName(IEnumerable<string> inFiles, string postfix, HashSet<string> renamedFiles)
        {
            // Each input file gets a copy beside it named <name>_<postfix><ext>. For example,
            // "C:\m\ecu.arxml" with postfix "v2" becomes "C:\m\ecu_v2.arxml", and an existing file
            // of that name is deleted first.
            foreach (var file in inFiles)
            {
                string fullPath = Path.GetFullPath(file);
                // Returning false on the first bad name leaves the copies already made in
                // renamedFiles, so the caller's HandleErrorAndLeave deletes them.
                if (string.IsNullOrEmpty(fullPath))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedFullFileName, null, file));
                    return false;
                }

                string parentPath = Path.GetDirectoryName(fullPath);
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fullPath);
                string ext = Path.GetExtension(fullPath);
                // A name with nothing before the extension, such as ".arxml", has an empty name
                // part and is rejected.
                if (string.IsNullOrEmpty(fileNameWithoutExt))
                {
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedFullFileNameNoExt, null, fullPath));
                    return false;
                }

                string destFilename = Path.Combine(parentPath, fileNameWithoutExt + "_" + postfix + ext);
                if (File.Exists(destFilename))
                {
                    File.Delete(destFilename);
                }
                File.Copy(fullPath, destFilename);

                // Because renamedFiles is a set, two inputs that map to the same copy name are
                // recorded only once.
                renamedFiles.Add(destFilename);
            }

            return true;
        }

        /// <summary>
        /// Report problems to the error record store.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="e"></param>
        private static void ReportProblem(string filename, Exception e)
        {
            // The command-line parser calls this for each file problem, and each call becomes one
            // error record carrying the exception message.
            ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseArgParsingFailedTransformFile, null, filename, e.Message));
        }

        /// <summary>
        /// Application error handling.
        /// </summary>
        /// <param name="filenames"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        private static int HandleErrorAndLeave(IEnumerable<string> filenames, bool verbose)
        {
            // Deletes every file created for the postfix before the failure exit; without a
            // postfix the set is empty and only the exit happens.
            foreach (var filename in filenames)
            {
                File.Delete(filename);
            }

            return ExitProgramWithoutSuccess(verbose, false);
        }

        /// <summary>
        /// Read Iron Python path environment variable
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Environment variable search - which is quite expensive and a poor fit for a property getter. Also, most people are used to passing around enumerables as parameters and work with the return value. So they would naturally put content of same class into method rather than a property.")]
        private static IEnumerable<string> ContentsOfIronPythonPath()
        {
            var toReturn = new List<string>();

            // The value is split on ';' without trimming, so "C:\a;;C:\b" yields "C:\a", "" and
            // "C:\b". An unset or empty variable gives an empty list.
            var ironPythonSearchPath = Environment.GetEnvironmentVariable("IRONPYTHONPATH");
            if (string.IsNullOrEmpty(ironPythonSearchPath))
            {
                return toReturn;
            }

            toReturn.AddRange(ironPythonSearchPath.Split(';'));

            return toReturn;
        }

        /// <summary>
        /// Display usage help
        /// </summary>
        private static void ShowHelpBanner()
        {
            // Goes to the base class writer Tw, with the program name taken from ProductName.
            Tw.WriteLine("Usage: {0} <options>", ProductName);
            Tw.WriteLine();
            Tw.WriteLine("Options:");
            Tw.WriteLine("  -a <filename>,     --arxml=<filename>      [0..*]: AUTOSAR model files to Load");
            Tw.WriteLine("  -u <filename>,     --uservar=<filename>    [0..1]: Definition of user-defined variables");
            Tw.WriteLine("  -s <filename>,     --searchpath=<pathame>  [0..*]: Additional user-defined search path entries");
            Tw.WriteLine("  -p <postfix>,      --postfix=<postfix>     [0..1]: Postfix to add to the output file");
            Tw.WriteLine("  -y <filename>,     --python=<filename>     [0..1]: Script");
            Tw.WriteLine("  -l <int>,          --logverbosity=<int>    [0..1]: Threshold level for log output");
            Tw.WriteLine("  -d <name>#<value>, --define=<name>#<value> [0..*]: user-defined variable with name and value");
            Tw.WriteLine("  -h,                --help                  [0..1]: Display this help text");
            Tw.WriteLine("  -v,                --verbose               [0..1]: Output verbose information");
        }
    }
}
