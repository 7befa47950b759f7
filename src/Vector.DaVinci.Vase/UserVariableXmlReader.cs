/*
 * Loads name/value pairs from a user variable XML file into the UserVariables dictionary. The file
 * is checked against a schema from a Schema folder beside the executing assembly. Read checks the
 * file name, validates the file while loading it into an XPathDocument, and then walks the
 * children of each top-level element, taking the name and value attributes of each child.
 * Problems, including schema errors and warnings from ValidationHandler, go to the shared
 * ErrorRecordStore instead of being thrown. On a structural problem Read returns early and keeps
 * the pairs it has already read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

using Vector.DaVinci.Workflow.ErrorHandling;

namespace Vector.DaVinci.Vase
{
    /// <summary>
    /// An XML parser for the Vase user variable definition file format.
    /// </summary>
    public sealed class UserVariableXmlReader
    {
        /// <summary>
        /// Only Read fills this. Main binds each entry into every Python script scope and checks
        /// the -d names against its keys.
        /// </summary>
        public Dictionary<string, string> UserVariables { get; private set; }

        public UserVariableXmlReader()
        {
            UserVariables = new Dictionary<string, string>();
        }

        /// <summary>
        /// Reads the user variable definitions from the given file.
        /// </summary>
        /// <param name="fileName"></param>
        public void Read(string fileName)
        {
            // A null or empty file name records an error and leaves UserVariables unchanged.
            if (string.IsNullOrEmpty(fileName))
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlFilenameNull, new object[] { null }));
                return;
            }

            // Check, if file can be read
            string fullFilename;
            // Path.GetFullPath can throw for a malformed path; that is turned into an error record
            // and Read stops.
            try
            {
                fullFilename = Path.GetFullPath(fileName);
            }
            catch (Exception)
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlFilenameNullIdentification, null, fileName));
                return;
            }

            if (string.IsNullOrEmpty(fullFilename) || !File.Exists(fullFilename))
            {
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlFileninameNullId2, null, fileName));
                return;
            }

            // Read XML document
            try
            {
                // Open XML document stream
                using (var userVarFileStream = File.OpenRead(fileName))
                {
                    // Determine schema file path
                    string schemaFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Schema", VaseSymbols.UserVariableSchemaFile);
                    if (string.IsNullOrEmpty(schemaFile))
                    {
                        ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlSchemaFilenameNull, null, schemaFile));
                    }

                    // Initialize XML reader with schema
                    var settings = new XmlReaderSettings();
                    settings.ConformanceLevel = ConformanceLevel.Document;
                    settings.ValidationType = ValidationType.Schema;
                    // The schema is registered for documents without a target namespace.
                    // Validation happens while the XPathDocument below reads through the reader,
                    // so ValidationHandler records schema problems without stopping the read.
                    settings.Schemas.Add("", schemaFile);
                    settings.ValidationType = ValidationType.Schema;
                    settings.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);
                    using (XmlReader reader = XmlReader.Create(userVarFileStream, settings))
                    {
                        // Read document to end
                        var doc = new XPathDocument(reader);
                        var nav = doc.CreateNavigator();
                        nav.MoveToFirstChild(); // VaseUserVariableDefinitionFile
                        // Walks the top-level nodes of the document. Inside a do/while, continue
                        // jumps to the MoveToNext condition, so skipped comment nodes still
                        // advance the navigator.
                        do
                        {
                            // Ignore comments
                            if (nav.NodeType == XPathNodeType.Comment)
                            {
                                continue;
                            }

                            // Any top-level node that is neither a comment nor an element ends
                            // Read with an error.
                            if (nav.NodeType != XPathNodeType.Element)
                            {
                                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlInvalidNodeType, null, nav.NodeType.ToString()));
                                return;
                            }

                            // First child is "UserVariableDefinitions"
                            nav.MoveToFirstChild();
                            // Each child element becomes one variable. For example, an element
                            // with name="speed" and value="100" adds speed → "100".
                            do
                            {
                                // Ignore comments
                                if (nav.NodeType == XPathNodeType.Comment)
                                {
                                    continue;
                                }

                                if (nav.NodeType != XPathNodeType.Element)
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlInvalidNodeType_02, null, nav.NodeType.ToString()));
                                    return;
                                }

                                // Read name attribute
                                string name = nav.GetAttribute(VaseSymbols.UserVariableNameAttribute, "");
                                // A missing or empty name attribute stops Read, and the pairs read
                                // before it stay in UserVariables.
                                if (string.IsNullOrEmpty(name))
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlEmptyNameAttribute, new object[] { null }));
                                    return;
                                }

                                // Read value attribute
                                string value = nav.GetAttribute(VaseSymbols.UserVariableValueAttribute, "");
                                // An empty value is not allowed either. The error names the
                                // variable, and Read stops.
                                if (string.IsNullOrEmpty(value))
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlEmptyValueAttribute, null, name));
                                    return;
                                }

                                // Check uniqueness
                                if (UserVariables.ContainsKey(name))
                                {
                                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlAlreadyAsedAttributeName, null, name));
                                    return;
                                }

                                // Add user variable name/value pair
                                UserVariables.Add(name, value);
                            } while (nav.MoveToNext()); // next user variable
                            // Moving back to the top-level element lets the outer MoveToNext
                            // continue among its siblings.
                            nav.MoveToParent();
                        } while (nav.MoveToNext());
                        nav.MoveToParent();
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from opening the file, loading the schema or parsing malformed XML
                // all end up here as one record with the exception message.
                ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlOther, null, e.Message));
            }
        }

        /// <summary>
        /// Validation handler
        /// </summary>
        private static void ValidationHandler(object sender, ValidationEventArgs e)
        {
            // Schema errors and warnings are both recorded through ErrorRecordItemFactory.Error
            // and differ only in their error id.
            switch (e.Severity)
            {
                case XmlSeverityType.Error:
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlSchemaError, null, e.Message));
                    break;
                case XmlSeverityType.Warning:
                    ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VaseUserVarXmlSchemaWarning, null, e.Message));
                    break;
            }
        }
    }
}
