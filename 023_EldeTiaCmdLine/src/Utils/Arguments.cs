/*
 * Turns the command-line words into read-only settings for one run: mode flags, SQL Server
 * connection values, table names, directories and limits. The constructor registers each option
 * with a one-letter short name and a long name on a FluentCommandLineParser. Each option has a
 * callback that writes one property, and the arguments are parsed once. Parsing is case-sensitive,
 * so a letter and its capital are different options.
 */
using System;
using System.Collections.Generic;
using EldeTia.Common.Exceptions;
using Fclp;

namespace EldeTia.CmdLine.Utils
{
    /// <summary>
    /// Parses the command line arguments.
    /// </summary>
    public class Arguments
    {
        /// <summary>
        /// The five mode flags are separate options; nothing here stops several from being set at
        /// once, or none.
        /// </summary>
        public bool InDeploymentMode { get; private set; }

        public bool InExtractHistoryMode { get; private set; }

        public bool InReverseMode { get; private set; }

        public bool InGenerateMode { get; private set; }

        public bool InHelpMode { get; private set; }

        public string ManifestDirectory { get; private set; }

        public string DataSource { get; private set; }

        public string InitialCatalog { get; private set; }

        /// <summary>
        /// An empty string, not null, when -W is absent.
        /// </summary>
        public string WorkItem { get; private set; }

        /// <summary>
        /// -1 when -r is not given.
        /// </summary>
        public int HistoryId { get; private set; }

        /// <summary>
        /// 0 when -V is not given.
        /// </summary>
        public int Version { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public bool Commit { get; private set; }

        public bool ReversalEnabled { get; private set; }

        public bool AuditEnabled { get; private set; }

        public string AuditTable { get; private set; }

        public string ReversalTable { get; private set; }

        public string SummaryTable { get; private set; }

        public bool LogOutput { get; private set; }

        public bool DebugEnabled { get; private set; }

        public bool TraceEnabled { get; private set; }

        public string TemplateDirectory { get; private set; }

        public string TemplateName { get; private set; }

        public string DynamicQuery { get; private set; }

        public string OutputDirectory { get; private set; }

        /// <summary>
        /// Kept as the raw string; no check that it is a number is made here.
        /// </summary>
        public string MaxDop { get; private set; }

        /// <summary>
        /// Holds the single entry "*" when -A is absent.
        /// </summary>
        public List<string> Artifacts { get; private set; }

        public string LicenseKey { get; private set; }

        public string Format { get; private set; }

        public bool DeleteCheckEnabled { get; private set; }

        /// <summary>
        /// -1 when -i is not given; the value gets no range check here.
        /// </summary>
        public int StatementTimeout { get; private set; }


        /// <summary>
        /// Parses args into the properties through callbacks; options that are not set keep the
        /// default given with SetDefault, or null or 0 where none is given. A value that does not
        /// parse or an unknown option throws ArgumentException.
        /// </summary>
        public Arguments(string[] args)
        {
            var parser = new FluentCommandLineParser();
            // Case sensitivity lets pairs share a letter: -D deployment and -d InitialCatalog, -H
            // history and -h help, -R reverse and -r HistoryId, -A Artifacts and -a Audit. The
            // same holds for -C Commit and -c WithReversal, -T TemplateDir and -t Trace, and -Q
            // DynamicQuery and -q AuditTable.
            parser.IsCaseSensitive = true;

            parser.Setup<bool>('D', "deployment")
                .Callback(v => InDeploymentMode = v).SetDefault(false);

            parser.Setup<bool>('H', "history")
                .Callback(v => InExtractHistoryMode = v).SetDefault(false);

            parser.Setup<bool>('R', "reverse")
                .Callback(v => InReverseMode = v).SetDefault(false);

            parser.Setup<bool>('G', "generate")
                .Callback(v => InGenerateMode = v).SetDefault(false);

            // The values given after -A replace the "*" default rather than being added to it.
            parser.Setup<List<string>>('A', "Artifacts")
                .Callback(items => Artifacts = items).SetDefault(new List<string> { "*" });

            parser.Setup<bool>('h', "help")
                .Callback(v => InHelpMode = v).SetDefault(false);

            parser.Setup<string>('k', "key")
                .Callback(v => LicenseKey = v);

            parser.Setup<string>('m', "ManifestDir")
                .Callback(v => ManifestDirectory = v);

            parser.Setup<string>('S', "DataSource")
                .Callback(v => DataSource = v);

            parser.Setup<string>('d', "InitialCatalog")
                .Callback(v => InitialCatalog = v);

            parser.Setup<string>('W', "WorkItem")
                .Callback(v => WorkItem = v).SetDefault(String.Empty);

            parser.Setup<int>('r', "HistoryId")
                .Callback(v => HistoryId = v).SetDefault(-1);

            parser.Setup<int>('V', "Version")
                .Callback(v => Version = v).SetDefault(0);

            parser.Setup<string>('U', "Username")
                .Callback(v => Username = v);

            parser.Setup<string>('P', "Password")
                .Callback(v => Password = v);

            parser.Setup<string>('T', "TemplateDir")
                .Callback(v => TemplateDirectory = v);

            parser.Setup<string>('z', "TemplateName")
                .Callback(v => TemplateName = v);

            parser.Setup<string>('O', "OutputDir")
                .Callback(v => OutputDirectory = v);

            // Commit, LogOutput, Audit and DeleteCheck default to true, so they are on unless the
            // command line turns them off.
            parser.Setup<bool>('C', "Commit")
                .Callback(v => Commit = v).SetDefault(true);

            parser.Setup<bool>('l', "LogOutput")
                .Callback(v => LogOutput = v).SetDefault(true);

            // Listed in the history usage; reversal scripts follow the reversal table, so the
            // value is accepted but not read.
            parser.Setup<bool>('c', "WithReversal");

            parser.Setup<bool>('x', "Reversal")
                .Callback(v => ReversalEnabled = v).SetDefault(false);

            parser.Setup<bool>('a', "Audit")
                .Callback(v => AuditEnabled = v).SetDefault(true);

            parser.Setup<bool>('b', "Debug")
                .Callback(v => DebugEnabled = v).SetDefault(false);

            parser.Setup<bool>('t', "Trace")
                .Callback(v => TraceEnabled = v).SetDefault(false);

            // Table names default to null, and QueryHelper treats a null or blank audit or
            // reversal table name as logging turned off.
            parser.Setup<string>('q', "AuditTable")
                .Callback(v => AuditTable = v).SetDefault(null);

            parser.Setup<string>('e', "ReversalTable")
                .Callback(v => ReversalTable = v).SetDefault(null);

            parser.Setup<string>('y', "SummaryTable")
                .Callback(v => SummaryTable = v).SetDefault(null);

            parser.Setup<string>('Q', "DynamicQuery")
                .Callback(v => DynamicQuery = v).SetDefault(null);

            parser.Setup<string>('j', "MaxDop")
                .Callback(v => MaxDop = v).SetDefault(null);

            parser.Setup<string>('f', "FormatFile")
                .Callback(v => Format = v).SetDefault(null);

            parser.Setup<bool>('n', "DeleteCheck")
                .Callback(v => DeleteCheckEnabled = v).SetDefault(true);

            parser.Setup<int>('i', "Timeout")
                .Callback(v => StatementTimeout = v).SetDefault(-1);

            // The callbacks fill the properties during Parse, so they are set before the error
            // checks below.
            var result = parser.Parse(args);
            if (result.HasErrors)
                throw new ArgumentException(result.ErrorText);
            // The loop throws on the first unknown option, so only that key appears in the
            // message.
            foreach (var option in result.AdditionalOptionsFound)
                throw new ArgumentException("Unknown option: " + option.Key);
        }
    }
}
