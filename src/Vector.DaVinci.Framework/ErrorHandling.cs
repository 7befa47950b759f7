/*
 * Records the errors of a run. Each ErrorId maps to a message template, and the factory fills that
 * template with values through string.Format to build an ErrorRecordItem. The store keeps records
 * in the order they are added. Error only builds a record and leaves adding it to the caller.
 * Fatal adds its record to the process-wide store and then throws with the record's text, so the
 * record stays in the store even if a caller catches the exception. ToString gives "Error <name>:
 * <message>", which is the form in which records are written out and matched.
 */
using System;
using System.Collections.Generic;

namespace Vector.DaVinci.Workflow.ErrorHandling
{
    /// <summary>
    /// The errors that can be recorded.
    /// </summary>
    public enum ErrorId
    {
        /// <summary>
        /// Written records show member names, not numbers, because ToString formats the enum by
        /// name. Renaming a member therefore changes the text that callers and tests look for.
        /// </summary>
        DomainError,
        FileError,
        InputError,
        MissingInputError,
        SchemaInternalError,
        SchemaLoadError,
        SchemaValidatationError,
        SchemaValidatationWarning,
        VaseArgParsingFailedAutosarFiles,
        VaseArgParsingFailedCmdLineSymbolDef_ErrMsg1,
        VaseArgParsingFailedCmdLineSymbolDef_ErrMsg2,
        VaseArgParsingFailedCmdLineSymbolDef_ErrMsg3,
        VaseArgParsingFailedCmdLineSymbolDef_ErrMsg4,
        VaseArgParsingFailedCmdLineSymbolDef_ErrMsg8,
        VaseArgParsingFailedExePath,
        VaseArgParsingFailedFullFileName,
        VaseArgParsingFailedFullFileNameNoExt,
        VaseArgParsingFailedLogVerbosity,
        VaseArgParsingFailedPythonCompilation,
        VaseArgParsingFailedPythonExecution,
        VaseArgParsingFailedTransformFile,
        VaseArgParsingWinApiLimitTriggered,
        VasePar00026,
        VasePar00028,
        VasePar00042,
        VasePar00043,
        VaseUserVarXmlAlreadyAsedAttributeName,
        VaseUserVarXmlEmptyNameAttribute,
        VaseUserVarXmlEmptyValueAttribute,
        VaseUserVarXmlFilenameNull,
        VaseUserVarXmlFilenameNullIdentification,
        VaseUserVarXmlFileninameNullId2,
        VaseUserVarXmlInvalidNodeType,
        VaseUserVarXmlInvalidNodeType_02,
        VaseUserVarXmlOther,
        VaseUserVarXmlSchemaError,
        VaseUserVarXmlSchemaFilenameNull,
        VaseUserVarXmlSchemaWarning
    }

    /// <summary>
    /// One recorded error with its message.
    /// </summary>
    public sealed class ErrorRecordItem
    {
        /// <summary>
        /// The id chosen when the record was built; it also selected the message template.
        /// </summary>
        public ErrorId Id { get; private set; }

        /// <summary>
        /// The template already filled with the caller's values; it is not formatted again later.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Creates a record.
        /// </summary>
        internal ErrorRecordItem(ErrorId id, string message)
        {
            Id = id;
            Message = message;
        }

        /// <summary>
        /// The record as it is written.
        /// </summary>
        /// <returns>Id and message.</returns>
        public override string ToString()
        {
            // Example: Id VasePar00026 with the message "Unknown command line parameter: -x" gives
            // "Error VasePar00026: Unknown command line parameter: -x".
            return string.Format("Error {0}: {1}", Id, Message);
        }
    }

    /// <summary>
    /// Creates error records from an id and the values of its message.
    /// </summary>
    public static class ErrorRecordItemFactory
    {
        /// <summary>
        /// Every member of ErrorId has one entry here; a member without an entry would make Error
        /// throw KeyNotFoundException. The number of placeholders differs by id. DomainError needs
        /// three values, VaseArgParsingFailedPythonCompilation needs two, and
        /// VaseArgParsingFailedCmdLineSymbolDef_ErrMsg8 and VasePar00042 need none.
        /// VaseUserVarXmlInvalidNodeType and VaseUserVarXmlInvalidNodeType_02 share one text, so
        /// only the id tells their records apart.
        /// </summary>
        private static readonly Dictionary<ErrorId, string> MessageTexts = new Dictionary<ErrorId, string>
        {
            { ErrorId.DomainError, "The AUTOSAR data server reports {0} {1}: {2}" },
            { ErrorId.FileError, "An unchanged file cannot be deleted: {0}" },
            { ErrorId.InputError, "The AUTOSAR file cannot be loaded: {0}" },
            { ErrorId.MissingInputError, "The AUTOSAR file does not exist: {0}" },
            { ErrorId.SchemaInternalError, "The AUTOSAR schema cannot be found: {0}" },
            { ErrorId.SchemaLoadError, "The AUTOSAR schema cannot be loaded: {0}" },
            { ErrorId.SchemaValidatationError, "The saved file breaks the AUTOSAR schema: {0}" },
            { ErrorId.SchemaValidatationWarning, "The saved file may break the AUTOSAR schema: {0}" },
            { ErrorId.VaseArgParsingFailedAutosarFiles, "The AUTOSAR files cannot be processed: {0}" },
            { ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg1, "The define '{0}' is not of the form <name>#<value>" },
            { ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg2, "The define '{0}' has an empty name" },
            { ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg3, "The define '{0}' has an empty value" },
            { ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg4, "The define '{0}' is already a user variable" },
            { ErrorId.VaseArgParsingFailedCmdLineSymbolDef_ErrMsg8, "A define is empty" },
            { ErrorId.VaseArgParsingFailedExePath, "The directory of the program cannot be determined" },
            { ErrorId.VaseArgParsingFailedFullFileName, "The full path of '{0}' cannot be determined" },
            { ErrorId.VaseArgParsingFailedFullFileNameNoExt, "The file '{0}' has no name" },
            { ErrorId.VaseArgParsingFailedLogVerbosity, "The log verbosity '{0}' is not a number" },
            { ErrorId.VaseArgParsingFailedPythonCompilation, "The script '{0}' cannot be compiled: {1}" },
            { ErrorId.VaseArgParsingFailedPythonExecution, "The script failed: {0}" },
            { ErrorId.VaseArgParsingFailedTransformFile, "The argument file '{0}' cannot be read: {1}" },
            { ErrorId.VaseArgParsingWinApiLimitTriggered, "The program path is too long: {0}" },
            { ErrorId.VasePar00026, "Unknown command line parameter: {0}" },
            { ErrorId.VasePar00028, "Given more often than allowed: {0}" },
            { ErrorId.VasePar00042, "-y cannot be combined with -y1 ... -y9" },
            { ErrorId.VasePar00043, "No script given: use -y or -y1 ... -y9" },
            { ErrorId.VaseUserVarXmlAlreadyAsedAttributeName, "The user variable '{0}' is defined more than once" },
            { ErrorId.VaseUserVarXmlEmptyNameAttribute, "A user variable has an empty name" },
            { ErrorId.VaseUserVarXmlEmptyValueAttribute, "The user variable '{0}' has an empty value" },
            { ErrorId.VaseUserVarXmlFilenameNull, "No user variable file is given" },
            { ErrorId.VaseUserVarXmlFilenameNullIdentification, "The user variable file name is not valid: {0}" },
            { ErrorId.VaseUserVarXmlFileninameNullId2, "The user variable file does not exist: {0}" },
            { ErrorId.VaseUserVarXmlInvalidNodeType, "Unexpected node in the user variable file: {0}" },
            { ErrorId.VaseUserVarXmlInvalidNodeType_02, "Unexpected node in the user variable file: {0}" },
            { ErrorId.VaseUserVarXmlOther, "The user variable file cannot be read: {0}" },
            { ErrorId.VaseUserVarXmlSchemaError, "The user variable file breaks its schema: {0}" },
            { ErrorId.VaseUserVarXmlSchemaFilenameNull, "The user variable schema file is not given: {0}" },
            { ErrorId.VaseUserVarXmlSchemaWarning, "The user variable file may break its schema: {0}" }
        };

        /// <summary>
        /// Creates an error record.
        /// </summary>
        /// <param name="id">The error.</param>
        /// <param name="source">Where the error comes from (not used).</param>
        /// <param name="values">The values shown in the message.</param>
        /// <returns>The record, for the caller to add to the store.</returns>
        public static ErrorRecordItem Error(ErrorId id, object source, params object[] values)
        {
            // string.Format throws FormatException when fewer values are passed than the highest
            // placeholder needs; extra values are ignored. Example:
            // Error(ErrorId.VaseArgParsingFailedLogVerbosity, null, "x") gives the message "The
            // log verbosity 'x' is not a number".
            return new ErrorRecordItem(id, string.Format(MessageTexts[id], values));
        }

        /// <summary>
        /// Adds an error record to the store and stops by throwing.
        /// </summary>
        /// <param name="id">The error.</param>
        /// <param name="source">Where the error comes from (not used).</param>
        /// <param name="values">The values shown in the message.</param>
        /// <returns>Never returns.</returns>
        public static ErrorRecordItem Fatal(ErrorId id, object source, params object[] values)
        {
            // The record is built the same way as in Error, so the template rules apply here too.
            var record = Error(id, source, values);
            // The record is added before the throw, so it is still written when the program exits
            // even though the stack unwinds.
            ErrorRecordStore.Instance.Add(record);
            // The throw is unconditional, so Fatal never returns a value; its exception message is
            // exactly the record's ToString text.
            throw new InvalidOperationException(record.ToString());
        }
    }

    /// <summary>
    /// The records of the errors of a run.
    /// </summary>
    public sealed class ErrorRecordStore
    {
        /// <summary>
        /// Records are kept in insertion order, and duplicates are kept as separate entries.
        /// </summary>
        private readonly List<ErrorRecordItem> m_records = new List<ErrorRecordItem>();

        /// <summary>
        /// One instance is shared by the whole process and nothing here clears it. Records
        /// therefore build up over everything that runs in the same process.
        /// </summary>
        public static ErrorRecordStore Instance { get; } = new ErrorRecordStore();

        public IEnumerable<ErrorRecordItem> Records
        {
            // Returns the list itself, not a copy, so callers see later additions. Adding a record
            // while a caller is enumerating makes that enumeration throw
            // InvalidOperationException.
            get { return m_records; }
        }

        public int NumberOfErrors
        {
            // Counts every record whatever its id, including ids whose names mark warnings.
            get { return m_records.Count; }
        }

        /// <summary>
        /// Adds a record.
        /// </summary>
        /// <param name="record">The record.</param>
        public void Add(ErrorRecordItem record)
        {
            // Appends at the end, so Records follows the order of the Add calls.
            m_records.Add(record);
        }
    }
}
