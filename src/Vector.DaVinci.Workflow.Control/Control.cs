/*
 * Loads, saves and checks an AUTOSAR model kept in a data-server domain. AutosarModelControl is
 * the public entry point and hands loading and saving to ModelAbstraction, which owns the domain.
 * Missing inputs, load exceptions, domain messages, file errors and schema findings are all added
 * to the shared ErrorRecordStore rather than thrown. On save, each file that was dirty is
 * rewritten through an embedded XSLT and then schema-checked, while files that were not dirty are
 * deleted.
 */
namespace Vector.DaVinci.Workflow.Control.Api
{
    public sealed class AutosarModelControl : IAutosarModelControl
    {
        private ModelAbstraction ModelAbstraction { get; set; }
        private AutosarModelUtilities ModelUtil { get; set; }

        /// <summary>
        /// The ModelAbstraction must exist before ModelUtil, because ModelUtil captures the Model
        /// reference that the abstraction's domain returns at this point.
        /// </summary>
        public AutosarModelControl()
        {
            ModelAbstraction = new ModelAbstraction();
            ModelUtil = new AutosarModelUtilities(Model);
        }

        public GenTool_CsDataServerDomAsr4.Iface.IAUTOSAR Model
        {
            get { return ModelAbstraction.Model; }
        }

        public void LoadFiles(System.Collections.Generic.IEnumerable<string> files)
        {
            ModelAbstraction.Load(files);
        }

        public void Save()
        {
            ModelAbstraction.Save();
        }

        /// <summary>
        /// Reads the unresolved references from the model captured at construction.
        /// </summary>
        public Meta.Iface.IMetaCollectionInstance UnresolvedReferences
        {
            get { return ModelUtil.UnresolvedReferences; }
        }
    }

    public class AutosarModelUtilities : IAutosarModelUtilities
    {
        private GenTool_CsDataServerDomAsr4.Iface.IAUTOSAR Model { get; set; }

        internal AutosarModelUtilities(GenTool_CsDataServerDomAsr4.Iface.IAUTOSAR model)
        {
            Model = model;
        }

        public Meta.Iface.IMetaCollectionInstance UnresolvedReferences
        {
            get { return Model.UnresolvedReferences; }
        }
    }

    /// <summary>
    /// The schema names are joined below the executing assembly's folder, giving for example
    /// assemblyDir\Schema\AUTOSAR_00049.xsd and assemblyDir\Schema\xml.xsd.
    /// </summary>
    public static class LoaderSymbols
    {
        internal static string AutosarXmlNamespace => @"http://autosar.org/schema/r4.0";

        internal static string XmlNamespace => @"http://www.w3.org/XML/1998/namespace";

        internal static string AutosarSchema => @"AUTOSAR_00049.xsd";

        internal static string XmlSchema => @"xml.xsd";

        internal static string SchemaDir => @"Schema";
    }

    /// <summary>
    /// Owns one domain for its lifetime, and Model always reads from that domain.
    /// </summary>
    public sealed class ModelAbstraction
    {
        private GenTool_CsDataServerDomAsr4.Iface.IDomain Domain { get; set; }

        public GenTool_CsDataServerDomAsr4.Iface.IAUTOSAR Model
        {
            get { return Domain.Model; }
        }

        public ModelAbstraction()
        {
            Domain = CreateDomain();
        }

        /// <summary>
        /// Subscribes the static message handler, so every message the domain raises becomes an
        /// error record with no sender-specific state.
        /// </summary>
        private static GenTool_CsDataServerDomAsr4.Iface.IDomain CreateDomain()
        {
            var newDomain = GenTool_CsDataServerDomAsr4.DomainFactory.Instance.Create();
            newDomain.MessageEvent += DomainOnMessageEvent;
            return newDomain;
        }

        private static void DomainOnMessageEvent(object sender, GenTool_CsDataServerAsrBase.IMessage msg)
        {
            ErrorHandling.ErrorRecordStore.Instance.Add(ErrorHandling.ErrorRecordItemFactory.Error(ErrorHandling.ErrorId.DomainError, null, msg.Category, msg.Id, msg.Message));
        }

        /// <summary>
        /// Each file's dirty state is read before Domain.Save, so the split into dirty and
        /// unchanged files reflects the state before saving.
        /// </summary>
        public void Save()
        {
            System.Collections.Generic.IList<string> unchangedFileNames = new System.Collections.Generic.List<string>();
            System.Collections.Generic.IList<string> dirtyFileNames = new System.Collections.Generic.List<string>();
            
            foreach (var file in Domain.Files)
            {
                if (file.Dirty)
                    dirtyFileNames.Add(file.FilePath);
                else
                    unchangedFileNames.Add(file.FilePath);
            }
            
            Domain.Save();
            
            // Each dirty file is rewritten and then validated, so the schema check sees the
            // stripped output rather than what the domain wrote.
            foreach (var fileName in dirtyFileNames)
            {
                PatchSavedFile(fileName);
                
                // do validation after stripping empty elements
                ValidateSavedFile(fileName);
            }
            
            // Files that were not dirty are deleted from disk after the save. A null or empty path
            // is skipped, and a failed delete is recorded as a FileError so the remaining
            // deletions still run.
            foreach (var fileName in unchangedFileNames)
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    try
                    {
                        System.IO.File.Delete(fileName);
                    }
                    catch (System.Exception e)
                    {
                        ErrorHandling.ErrorRecordStore.Instance.Add(ErrorHandling.ErrorRecordItemFactory.Error(ErrorHandling.ErrorId.FileError, null, e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// The path is made absolute first, so relative inputs resolve against the current working
        /// directory. Only DataServerException is caught and turned into an InputError record, and
        /// other exceptions propagate.
        /// </summary>
        private void Load(string filename)
        {
            var filepath = System.IO.Path.GetFullPath(filename);

            try
            {
                Domain.Load(filepath, false);
            }
            catch (GenTool_CsDataServerAsrBase.Impl.DataServerException e)
            {
                ErrorHandling.ErrorRecordStore.Instance.Add(ErrorHandling.ErrorRecordItemFactory.Error(ErrorHandling.ErrorId.InputError, null, e.Message));
            }
        }

        /// <summary>
        /// Stops at the first missing file: for inputs a, missing b and c, file a is loaded, one
        /// MissingInputError is recorded for b, and c is never attempted.
        /// </summary>
        public void Load(System.Collections.Generic.IEnumerable<string> filenames)
        {
            foreach (var filename in filenames)
            {
                if (!System.IO.File.Exists(filename))
                {
                    ErrorHandling.ErrorRecordStore.Instance.Add(ErrorHandling.ErrorRecordItemFactory.Error(ErrorHandling.ErrorId.MissingInputError, null, filename));
                    return;
                }
                Load(filename);
            }
        }

        /// <summary>
        /// Loads the StripEmptyElements.xslt manifest resource on every call.
        /// </summary>
        private static void PatchSavedFile(string fileName)
        {
            var compiledXsl = new System.Xml.Xsl.XslCompiledTransform(/*enableDebugging*/ true);
            compiledXsl.Load(System.Xml.XmlReader.Create(typeof(ModelAbstraction).Assembly.GetManifestResourceStream("StripEmptyElements.xslt")));
            
            // Writes the transform to a temporary file and then replaces the original with it, so
            // the source is never read and written at the same time.
            using( var temp = new Framework.Common.TempFile())
            {
                compiledXsl.Transform(fileName, temp.TempFilePath);
                System.IO.File.Delete(fileName);
                System.IO.File.Move(temp.TempFilePath, fileName);
            }
        }

        /// <summary>
        /// Schema load failures are recorded rather than thrown, so the reader is still created,
        /// possibly with fewer schemas, and the caller continues. The settings are handed back
        /// through the out parameter so the caller can reuse its schema set.
        /// </summary>
        private static System.Xml.XmlReader CreateXmlReader(string fileName, out System.Xml.XmlReaderSettings settings)
        {
            settings = new System.Xml.XmlReaderSettings();
            try
            {
                string assemblyDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                settings.Schemas.Add(LoaderSymbols.AutosarXmlNamespace, Framework.Common.StringUtilities.AppendWithBackslash(assemblyDir,
                    LoaderSymbols.SchemaDir, LoaderSymbols.AutosarSchema));
                settings.Schemas.Add(LoaderSymbols.XmlNamespace, Framework.Common.StringUtilities.AppendWithBackslash(assemblyDir, 
                    LoaderSymbols.SchemaDir, LoaderSymbols.XmlSchema));
            }
            catch (System.Xml.Schema.XmlSchemaException e)
            {
                ErrorHandling.ErrorRecordStore.Instance.Add(ErrorHandling.ErrorRecordItemFactory.Error(ErrorHandling.ErrorId.SchemaLoadError, null, e.Message));
            }
            catch (System.ArgumentNullException e)
            {
                ErrorHandling.ErrorRecordStore.Instance.Add(ErrorHandling.ErrorRecordItemFactory.Error(ErrorHandling.ErrorId.SchemaInternalError, null, e.Message));
            }

            var xmlReader = System.Xml.XmlReader.Create(fileName, settings);
            settings.IgnoreWhitespace = true;
            return xmlReader;
        }

        /// <summary>
        /// Builds an XPathDocument from the saved file and checks it against the schema set from
        /// CreateXmlReader, sending each finding to HandleSchemaValidationIssue.
        /// </summary>
        private void ValidateSavedFile(string fileName)
        {
            System.Xml.XmlReaderSettings settings;
            using (var xmlReader = CreateXmlReader(fileName, out settings))
            {
                settings.ValidationType = System.Xml.ValidationType.Schema;
                settings.ValidationEventHandler += HandleSchemaValidationIssue;

                var xpathDoc = new System.Xml.XPath.XPathDocument(xmlReader);
                xpathDoc.CreateNavigator().CheckValidity(settings.Schemas, HandleSchemaValidationIssue);
            }
        }

        /// <summary>
        /// Errors and warnings go to separate error ids, and both are recorded through
        /// ErrorRecordItemFactory.Error.
        /// </summary>
        private static void HandleSchemaValidationIssue(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            switch(e.Severity)
            {
                case System.Xml.Schema.XmlSeverityType.Error:
                    ErrorHandling.ErrorRecordStore.Instance.Add(ErrorHandling.ErrorRecordItemFactory.Error(ErrorHandling.ErrorId.SchemaValidatationError, null, e.Message));
                    break;
                case System.Xml.Schema.XmlSeverityType.Warning:
                    ErrorHandling.ErrorRecordStore.Instance.Add(ErrorHandling.ErrorRecordItemFactory.Error(ErrorHandling.ErrorId.SchemaValidatationWarning, null, e.Message));
                    break;
            }
        }
    };

    /// <summary>
    /// LoadFiles records problems in the error store rather than throwing for missing or unloadable
    /// inputs.
    /// </summary>
    public interface IAutosarModelControl
    {
        GenTool_CsDataServerDomAsr4.Iface.IAUTOSAR Model { get; }
        void LoadFiles(System.Collections.Generic.IEnumerable<string> fileName);
        void Save();
        Meta.Iface.IMetaCollectionInstance UnresolvedReferences { get; }
    }

    public interface IAutosarModelUtilities
    {
        Meta.Iface.IMetaCollectionInstance UnresolvedReferences { get; }
    }
}
