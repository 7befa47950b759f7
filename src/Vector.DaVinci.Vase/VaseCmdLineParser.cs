/*
 * Turns command-line tokens into typed settings for the tool. The constructor maps each parameter
 * key to an instance that holds its short and long spelling and its allowed occurrence. Parse must
 * run first: it fills those instances with values from the base class's Tokens. Check then records
 * errors about the script-file options and about occurrence counts. The getters read the shared
 * m_cmdParams map afterwards and return empty results whenever any parameter breaks its occurrence
 * rule. ScriptFiles returns the script paths, taken either from the single -y option or from the
 * nine numbered ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vector.DaVinci.Framework.Common;

namespace Vector.DaVinci.Vase
{
   using Vector.DaVinci.Workflow.ErrorHandling;

   /**
    *converts Command Line Parameter instances into properties.
    */

   internal sealed class VaseCmdLineParser : AbstractCmdLineParser
   {
      #region Commandline params

      /// <summary>
      /// Keyed by every member of CommandLineParameterEnum; each instance accumulates the values
      /// Parse finds for its option, and every getter below reads from it.
      /// </summary>
      private readonly Dictionary<CommandLineParameterEnum, CommandLineParameterInstance> m_cmdParams;

      #region Retrieving Methods

      /// <summary>
      /// All values given with -a or --arxml; empty when any parameter failed its occurrence rule.
      /// </summary>
      public IEnumerable<string> InFile
      {
         get { return ZeroToStarValue(CommandLineParameterEnum.eInFile); }
      }

      public IEnumerable<string> SearchPath
      {
         get { return ZeroToStarValue(CommandLineParameterEnum.eSearchPath); }
      }

      public IEnumerable<string> Define
      {
         get { return ZeroToStarValue(CommandLineParameterEnum.eDefine); }
      }

      /// <summary>
      /// True only when exactly one value was recorded for -p; zero or several occurrences both
      /// give false.
      /// </summary>
      public bool PostfixDefined
      {
         get { return ParameterDefined(CommandLineParameterEnum.ePostfix); }
      }

      /// <summary>
      /// Empty string when -p is absent or when any parameter failed its occurrence rule, otherwise
      /// its single recorded value.
      /// </summary>
      public string Postfix
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.ePostfix, PostfixDefined); }
      }

      /// <summary>
      /// The plain -y option and the numbered -y1 to -y9 options are read only through Check and
      /// ScriptFiles, which decide between the two forms.
      /// </summary>
      private bool ScriptFileDefined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile); }
      }

      private string ScriptFile
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile, ScriptFileDefined); }
      }

      private bool ScriptFile1Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile1); }
      }

      private string ScriptFile1
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile1, ScriptFile1Defined); }
      }

      private bool ScriptFile2Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile2); }
      }

      private string ScriptFile2
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile2, ScriptFile2Defined); }
      }

      private bool ScriptFile3Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile3); }
      }

      private string ScriptFile3
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile3, ScriptFile3Defined); }
      }

      private bool ScriptFile4Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile4); }
      }

      private string ScriptFile4
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile4, ScriptFile4Defined); }
      }

      private bool ScriptFile5Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile5); }
      }

      private string ScriptFile5
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile5, ScriptFile5Defined); }
      }

      private bool ScriptFile6Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile6); }
      }

      private string ScriptFile6
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile6, ScriptFile6Defined); }
      }

      private bool ScriptFile7Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile7); }
      }

      private string ScriptFile7
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile7, ScriptFile7Defined); }
      }

      private bool ScriptFile8Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile8); }
      }

      private string ScriptFile8
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile8, ScriptFile8Defined); }
      }

      private bool ScriptFile9Defined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eScriptFile9); }
      }

      private string ScriptFile9
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eScriptFile9, ScriptFile9Defined); }
      }

      public bool UserVarFileDefined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eUserVar); }
      }

      public string UserVarFile
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eUserVar, UserVarFileDefined); }
      }

      public bool LogVerbosityDefined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eLogVerbosity); }
      }

      public string LogVerbosity
      {
         get { return ZeroToOneValue(CommandLineParameterEnum.eLogVerbosity, LogVerbosityDefined); }
      }

      /// <summary>
      /// For an option whose Id expects no value, Parse adds the matched flag token itself, so a
      /// single -h or --help gives one recorded value and makes this true.
      /// </summary>
      public bool HelpDefined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eHelp); }
      }

      public bool VerboseDefined
      {
         get { return ParameterDefined(CommandLineParameterEnum.eVerbose); }
      }

      #endregion
      #endregion

      #region CommandLineParameterEnum

      /// <summary>
      /// Keys for m_cmdParams; the constructor adds an entry for every member, so the TryGetValue
      /// lookups in the getters always find one.
      /// </summary>
      private enum CommandLineParameterEnum
      {
         eInFile = 0,
         ePostfix,
         eScriptFile,
         eUserVar,
         eHelp,
         eVerbose,
         eLogVerbosity,
         eSearchPath,
         eDefine,
         eScriptFile1,
         eScriptFile2,
         eScriptFile3,
         eScriptFile4,
         eScriptFile5,
         eScriptFile6,
         eScriptFile7,
         eScriptFile8,
         eScriptFile9
      }

      #endregion

      #region Constructors

      /// <summary>
      /// Only -h and -v are built with the extra false argument; Parse checks Id.ExpectsValue to
      /// decide whether to step on to a following value token.
      /// </summary>
      public VaseCmdLineParser(string[] args)
         : base(args)
      {
            m_cmdParams = new Dictionary<CommandLineParameterEnum, CommandLineParameterInstance>
            {
               {
                  CommandLineParameterEnum.eInFile,
                  new CommandLineParameterInstance("-a", "--arxml",
                     CommandLineParameterOccurrenceType.ZeroToStar)
               },
               {
                  CommandLineParameterEnum.ePostfix,
                  new CommandLineParameterInstance("-p", "--postfix",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile,
                  new CommandLineParameterInstance("-y", "--python",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eHelp,
                  new CommandLineParameterInstance("-h", "--help",
                     CommandLineParameterOccurrenceType.ZeroToOne, false)
               },
               {
                  CommandLineParameterEnum.eVerbose,
                  new CommandLineParameterInstance("-v", "--verbose",
                     CommandLineParameterOccurrenceType.ZeroToOne, false)
               },
               {
                  CommandLineParameterEnum.eUserVar,
                  new CommandLineParameterInstance("-u", "--uservar",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eLogVerbosity,
                  new CommandLineParameterInstance("-l", "--logverbosity",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eSearchPath,
                  new CommandLineParameterInstance("-s", "--searchpath",
                     CommandLineParameterOccurrenceType.ZeroToStar)
               },
               {
                  CommandLineParameterEnum.eDefine,
                  new CommandLineParameterInstance("-d", "--define",
                     CommandLineParameterOccurrenceType.ZeroToStar)
               },
               {
                  CommandLineParameterEnum.eScriptFile1,
                  new CommandLineParameterInstance("-y1", "--python1",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile2,
                  new CommandLineParameterInstance("-y2", "--python2",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile3,
                  new CommandLineParameterInstance("-y3", "--python3",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile4,
                  new CommandLineParameterInstance("-y4", "--python4",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile5,
                  new CommandLineParameterInstance("-y5", "--python5",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile6,
                  new CommandLineParameterInstance("-y6", "--python6",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile7,
                  new CommandLineParameterInstance("-y7", "--python7",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile8,
                  new CommandLineParameterInstance("-y8", "--python8",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               },
               {
                  CommandLineParameterEnum.eScriptFile9,
                  new CommandLineParameterInstance("-y9", "--python9",
                     CommandLineParameterOccurrenceType.ZeroToOne)
               }
            };
      }

      #endregion

      /// <summary>
      /// Must run before Check and the getters, since it fills the instances they read. Example:
      /// with tokens -p, =, out, where the -p Id expects a value, -p matches ePostfix, the
      /// enumerator steps to =, IgnoreRubbish steps on to out, and out is added; the outer MoveNext
      /// then continues after out, so the value is never looked up as an option name.
      /// </summary>
      public void Parse(ComandLineParserDelegate report)
      {
         // Runs the base class's own parsing with the caller's report delegate before the tokens
         // are matched here.
         ParseCmdLine(report);
         // Collects every short and long spelling so an unknown token can be reported; the set
         // uses its default, case-sensitive comparer, while Match ignores case.
         HashSet<string> cmdLineParamSet = new HashSet<string>();
         foreach (CommandLineParameterInstance cmdParam in m_cmdParams.Values)
         {
            cmdLineParamSet.Add(cmdParam.Id.ShortName);
            cmdLineParamSet.Add(cmdParam.Id.LongName);
         }
         using (IEnumerator<string> myEnumerator = Tokens.GetEnumerator())
         {
            while (myEnumerator.MoveNext())
            {
               // Steps past one leading empty or = token before the name lookup.
               IgnoreRubbish(myEnumerator);
               if (!cmdLineParamSet.Contains(myEnumerator.Current))
               {
                  ErrorRecordItemFactory.Fatal(ErrorId.VasePar00026, null, myEnumerator.Current);
               }
               // Each instance is compared with the token; on a match whose Id expects a value,
               // the enumerator advances so the following token is stored instead of the option
               // name.
               foreach (CommandLineParameterInstance param in m_cmdParams.Values)
               {
                  if (!Match(myEnumerator, param.Id)) continue;
                  if (param.Id.ExpectsValue)
                  {
                     // When the option is the last token there is no value to take, so nothing is
                     // added for it.
                     if (!myEnumerator.MoveNext()) continue;
                  }
                  IgnoreRubbish(myEnumerator);
                  // For an option that expects no value, this stores the option token itself,
                  // which is what the Defined properties count.
                  param.Add(myEnumerator.Current);
               }
            }
         }
      }

      /// <summary>
      /// Advances past at most one empty or = token; a second one in a row stays current.
      /// </summary>
      private static void IgnoreRubbish(IEnumerator<string> myEnumerator)
      {
         if (myEnumerator.Current != null)
         {
            if (myEnumerator.Current.Equals(@"") || myEnumerator.Current.Equals(@"="))
            {
               myEnumerator.MoveNext();
            }
         }
      }

      private static bool Match(IEnumerator<string> myEnumerator, CommandLineParameterId id)
      {
         // Null-safe comparison of the current token with either spelling, ignoring case, so
         // --HELP matches --help.
         return myEnumerator.Current != null &&
                (myEnumerator.Current.Equals(id.ShortName, StringComparison.InvariantCultureIgnoreCase) ||
                 myEnumerator.Current.Equals(id.LongName, StringComparison.InvariantCultureIgnoreCase));
      }

      /// <summary>
      /// Returns true in every case; problems are reported as records added to
      /// ErrorRecordStore.Instance, not through the return value.
      /// </summary>
      public override bool Check()
      {
         // Neither -y nor any of -y1 to -y9 given yields VasePar00043.
         if (!ScriptFileDefined && !ScriptFile1Defined && !ScriptFile2Defined && !ScriptFile3Defined &&
             !ScriptFile4Defined && !ScriptFile5Defined && !ScriptFile6Defined && !ScriptFile7Defined &&
             !ScriptFile8Defined && !ScriptFile9Defined)
         {
            ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VasePar00043, new object[] { null }));
         }

         // -y cannot be combined with any numbered script option; mixing them yields VasePar00042.
         if (ScriptFileDefined)
         {
            if (ScriptFile1Defined || ScriptFile2Defined || ScriptFile3Defined || ScriptFile4Defined ||
                ScriptFile5Defined || ScriptFile6Defined || ScriptFile7Defined || ScriptFile8Defined ||
                ScriptFile9Defined)
            {
               ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VasePar00042, new object[] { null }));
            }
         }

         // Any occurrence failure yields a single VasePar00028 record that lists the long names of
         // all failing options joined by commas, e.g. --postfix, --python.
         if (m_cmdParams.Values.Any(param => !param.MatchesMultiplicity))
         {
            ErrorRecordStore.Instance.Add(ErrorRecordItemFactory.Error(ErrorId.VasePar00028, null,
                                                                       string.Join(@", ", FindFailedMultiplicities())));
         }
         return true;
      }

      /// <summary>
      /// Recomputed on each call by scanning every instance; returns the long spellings of
      /// instances whose MatchesMultiplicity is false.
      /// </summary>
      public IEnumerable<string> FindFailedMultiplicities()
      {
         return (from paramInstance in m_cmdParams.Values
                 where !paramInstance.MatchesMultiplicity
                 select paramInstance.Id.LongName).ToList();
      }

      /// <summary>
      /// All values of a zero-or-more option, or an empty set when any option failed its occurrence
      /// rule, so one bad option empties every list getter.
      /// </summary>
      private IEnumerable<string> ZeroToStarValue(CommandLineParameterEnum what)
      {
         CommandLineParameterInstance parameterValue;
         if (!FindFailedMultiplicities().Any() && m_cmdParams.TryGetValue(what, out parameterValue))
         {
            return parameterValue.StringCollection();
         }
         return new HashSet<string>();
      }

      /// <summary>
      /// paramDefined guards Values[0]: only a count of exactly one reaches the index, so zero or
      /// several values return an empty string instead of throwing.
      /// </summary>
      private string ZeroToOneValue(CommandLineParameterEnum what, bool paramDefined)
      {
         CommandLineParameterInstance parameterValue;
         if (!FindFailedMultiplicities().Any() && m_cmdParams.TryGetValue(what, out parameterValue))
         {
            if (!paramDefined)
            {
               return @"";
            }
            return parameterValue.Values[0];
         }
         return @"";
      }

      private bool ParameterDefined(CommandLineParameterEnum what)
      {
         CommandLineParameterInstance parameterValue;
         // Exactly one recorded value counts as defined; a zero-or-one option given twice reads as
         // not defined.
         return (m_cmdParams.TryGetValue(what, out parameterValue) && (parameterValue.Values.Count == 1));
      }

      /// <summary>
      /// With -y, returns a one-element list. Otherwise returns nine entries in -y1 to -y9 order,
      /// with an empty string for each option not given: if only -y2 is given, the list holds an
      /// empty string, the path, then seven empty strings.
      /// </summary>
      public IList<string> ScriptFiles()
      {
         if (ScriptFileDefined)
         {
            return new List<string> { ScriptFile };
         }
         return new List<string>  { ScriptFile1, ScriptFile2, ScriptFile3, ScriptFile4,
            ScriptFile5, ScriptFile6, ScriptFile7, ScriptFile8, ScriptFile9 };
      }
   }
}
