using System;
using System.Collections.Generic;
using System.IO;

namespace Vector.DaVinci.Framework.Common
{
    /// <summary>
    /// Reports an argument file that cannot be read.
    /// </summary>
    /// <param name="fileName">The argument file.</param>
    /// <param name="e">Why it cannot be read.</param>
    public delegate void ComandLineParserDelegate(string fileName, Exception e);

    /// <summary>
    /// How often a command line parameter may be given.
    /// </summary>
    public enum CommandLineParameterOccurrenceType
    {
        /// <summary>
        /// At most once; MatchesMultiplicity checks this.
        /// </summary>
        ZeroToOne,
        ZeroToStar
    }

    /// <summary>
    /// The names of a command line parameter and whether a value follows it.
    /// </summary>
    public sealed class CommandLineParameterId
    {
        public string ShortName { get; private set; }

        public string LongName { get; private set; }

        public bool ExpectsValue { get; private set; }

        /// <summary>
        /// Creates the id of a parameter.
        /// </summary>
        internal CommandLineParameterId(string shortName, string longName, bool expectsValue)
        {
            ShortName = shortName;
            LongName = longName;
            ExpectsValue = expectsValue;
        }
    }

    /// <summary>
    /// A command line parameter and the values given for it.
    /// </summary>
    public sealed class CommandLineParameterInstance
    {
        private readonly CommandLineParameterOccurrenceType m_occurrence;

        public CommandLineParameterId Id { get; private set; }

        public IList<string> Values { get; private set; }

        /// <summary>
        /// Creates a parameter with no values yet.
        /// </summary>
        public CommandLineParameterInstance(string shortName, string longName, CommandLineParameterOccurrenceType occurrence, bool expectsValue = true)
        {
            Id = new CommandLineParameterId(shortName, longName, expectsValue);
            m_occurrence = occurrence;
            Values = new List<string>();
        }

        /// <summary>
        /// Adds a value given for the parameter.
        /// </summary>
        /// <param name="value">The value.</param>
        public void Add(string value)
        {
            Values.Add(value);
        }

        /// <summary>
        /// Whether the parameter is given no more often than allowed.
        /// </summary>
        public bool MatchesMultiplicity
        {
            // Example: ZeroToOne with two values gives false. ZeroToStar never fails, and zero
            // values always pass.
            get { return m_occurrence != CommandLineParameterOccurrenceType.ZeroToOne || Values.Count <= 1; }
        }

        /// <summary>
        /// The distinct values given for the parameter.
        /// </summary>
        /// <returns>The values.</returns>
        public HashSet<string> StringCollection()
        {
            // Duplicates collapse, so "-a x -a x" yields one entry. A HashSet keeps no order.
            return new HashSet<string>(Values);
        }
    }

    /// <summary>
    /// Base of a command line parser: turns the arguments into tokens.
    /// </summary>
    public abstract class AbstractCmdLineParser
    {
        private readonly string[] m_args;

        protected IList<string> Tokens { get; private set; }

        /// <summary>
        /// Creates a parser over the given arguments.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        protected AbstractCmdLineParser(string[] args)
        {
            m_args = args;
            Tokens = new List<string>();
        }

        /// <summary>
        /// Turns the arguments into tokens: "-name=value" becomes "-name", "=", "value", and
        /// "@file" becomes the arguments in that file, one a line.
        /// </summary>
        /// <param name="report">Told of each argument file that cannot be read.</param>
        protected void ParseCmdLine(ComandLineParserDelegate report)
        {
            // Tokens keep argument order. The contents of an "@file" take the place of the "@file"
            // argument.
            foreach (var arg in m_args)
            {
                AddTokens(arg, report);
            }
        }

        /// <summary>
        /// Adds the tokens of one argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <param name="report">Told of each argument file that cannot be read.</param>
        private void AddTokens(string arg, ComandLineParserDelegate report)
        {
            // Each line of an "@file" is handled like one argument, so lines that begin with "@"
            // read further files.
            if (arg.StartsWith("@"))
            {
                string fileName = arg.Substring(1);
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(fileName);
                }
                catch (Exception e)
                {
                    // An unreadable file is reported and dropped. Parsing goes on with the next
                    // argument.
                    report(fileName, e);
                    return;
                }

                foreach (var line in lines)
                {
                    // Blank lines are skipped. Each line is trimmed and stays one argument, so "-a
                    // my file.arxml" keeps its inner space.
                    if (line.Trim().Length > 0)
                    {
                        AddTokens(line.Trim(), report);
                    }
                }
                return;
            }

            int separator = arg.IndexOf('=');
            // Splits at the first '=' only: "-d=a=b" gives "-d", "=", "a=b", and "--arxml=" gives
            // an empty value token. Arguments that do not start with "-", such as "x=y", stay
            // whole.
            if (arg.StartsWith("-") && separator > 0)
            {
                Tokens.Add(arg.Substring(0, separator));
                Tokens.Add("=");
                Tokens.Add(arg.Substring(separator + 1));
            }
            else
            {
                Tokens.Add(arg);
            }
        }

        /// <summary>
        /// Checks the parsed parameters.
        /// </summary>
        /// <returns>Whether the parameters can be used.</returns>
        public abstract bool Check();
    }
}
