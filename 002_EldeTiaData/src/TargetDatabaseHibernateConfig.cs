/*
 * Builds NHibernate settings for a SQL Server database reached through SqlClient and reshapes some
 * mapped tables before the session factory is built. CreateConfiguration sets up the connection
 * and, when MappingsAssembly is null, points it at this class's own assembly. LoadConfiguration
 * then adds the mappings and walks every class mapping, renaming the WorkloadManager,
 * WorkloadReversal and WorkloadSummary tables when a name is supplied and adding audit columns to
 * WorkloadManager. SetUpSessionFactory builds from that result, so these changes reach the
 * factory.
 */
using System;
using System.Data;
using System.Reflection;
using FluentNHibernate;
using FluentNHibernate.Cfg;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Cfg.Loquacious;
using NHibernate.Connection;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping;
using NHibernate.Type;

namespace EldeTia.Data
{
    public class TargetDatabaseHibernateConfig
    {
        public bool ShowLogs { get; set; }
        public Assembly MappingsAssembly { get; set; }
        public string ConnectionString { get; set; }
        public string AuditTableName { get; set; }
        public string ReversalTableName { get; set; }
        public string SummaryTableName { get; set; }
        /// <summary>
        /// Both flags default to true, so a fresh instance adds Status, StartDateTime and
        /// EndDateTime to the audit table.
        /// </summary>
        public bool IncludeStatus { get; set; } = true;
        public bool IncludeStartEndDateTime { get; set; } = true;

        public ISessionFactory SetUpSessionFactory()
        {
            var cfg = LoadConfiguration();
            var sessionFactory = cfg.BuildSessionFactory();
            return sessionFactory;
        }

        public Configuration LoadConfiguration()
        {
            // CreateConfiguration must run first because it fills in a null MappingsAssembly that
            // the next line reads. Each call builds a new Configuration, so repeated calls do not
            // add the columns twice.
            var cfg = CreateConfiguration();
            cfg.AddMappingsFromAssembly(MappingsAssembly);
            foreach (var mapping in cfg.ClassMappings)
            {
                // The match is an exact, case-sensitive comparison with the table name taken from
                // the mappings.
                if (mapping.Table.Name == "WorkloadManager")
                {
                    // Like the reversal and summary names, a blank AuditTableName keeps the
                    // table name from the mappings.
                    if (!string.IsNullOrWhiteSpace(AuditTableName))
                    { mapping.Table.Name = AuditTableName; }

                    if (IncludeStatus)
                    {
                        // The column is added both to the table and to a new value typed as a
                        // single character. The Property that wraps that value is what lets
                        // NHibernate load and save Status on the entity.
                        Column statusColumn = new Column("Status");
                        mapping.Table.AddColumn(statusColumn);

                        SimpleValue sv = new SimpleValue { Table = mapping.Table, TypeName = NHibernateUtil.Character.Name };
                        sv.AddColumn(statusColumn);

                        Property newPropertyS = new Property { Name = "Status", Value = sv };
                        mapping.AddProperty(newPropertyS);
                    }

                    if (IncludeStartEndDateTime)
                    {
                        Column startDateTimeColumn = new Column("StartDateTime");
                        mapping.Table.AddColumn(startDateTimeColumn);

                        SimpleValue svd = new SimpleValue { Table = mapping.Table, TypeName = NHibernateUtil.DateTime.Name };
                        svd.AddColumn(startDateTimeColumn);

                        Property newPropertyD = new Property { Name = "StartDateTime", Value = svd };
                        mapping.AddProperty(newPropertyD);

                        Column endDateTimeColumn = new Column("EndDateTime");
                        mapping.Table.AddColumn(endDateTimeColumn);

                        SimpleValue svdd = new SimpleValue { Table = mapping.Table, TypeName = NHibernateUtil.DateTime.Name };
                        svdd.AddColumn(endDateTimeColumn);

                        Property newPropertyDD = new Property { Name = "EndDateTime", Value = svdd };
                        mapping.AddProperty(newPropertyDD);
                    }
                    else
                    {
                        Column dateTimeColumn = new Column("LastUpdatedDateTime");
                        mapping.Table.AddColumn(dateTimeColumn);

                        SimpleValue svd = new SimpleValue { Table = mapping.Table, TypeName = NHibernateUtil.DateTime.Name };
                        svd.AddColumn(dateTimeColumn);

                        // The property is still named StartDateTime, so with
                        // IncludeStartEndDateTime false the entity's StartDateTime is read from
                        // and written to the LastUpdatedDateTime column, and no EndDateTime is
                        // mapped.
                        Property newPropertyD = new Property { Name = "StartDateTime", Value = svd };
                        mapping.AddProperty(newPropertyD);
                    }
                }

                // For example, a ReversalTableName of "Reversal_A" renames WorkloadReversal to
                // Reversal_A, while a null or whitespace name leaves it unchanged.
                if (mapping.Table.Name == "WorkloadReversal"
                    && !string.IsNullOrWhiteSpace(ReversalTableName))
                { mapping.Table.Name = ReversalTableName; }

                if (mapping.Table.Name == "WorkloadSummary"
                    && !string.IsNullOrWhiteSpace(SummaryTableName))
                { mapping.Table.Name = SummaryTableName; }
            }
            return cfg;
        }

        private Configuration CreateConfiguration()
        {
            var cfg = new Configuration()
                .SessionFactoryName("default")
                .DataBaseIntegration(c =>
                {
                    c.ConnectionProvider<DriverConnectionProvider>();
                    c.Dialect<MsSql2012Dialect>();
                    c.Driver<SqlClientDriver>();

                    // Reserved words in identifiers are quoted, the command timeout is 10 seconds,
                    // and up to 20 statements go in one batch.
                    c.KeywordsAutoImport = Hbm2DDLKeyWords.AutoQuote;
                    c.IsolationLevel = IsolationLevel.ReadCommitted;
                    c.ConnectionString = ConnectionString;
                    c.Timeout = 10;
                    c.BatchSize = 20;
                    if (ShowLogs)
                    {
                        c.LogFormattedSql = true;
                        c.LogSqlInConsole = true;
                        c.AutoCommentSql = false;
                    }
                });

            // This default is set after the integration settings but before LoadConfiguration
            // reads MappingsAssembly.
            if (MappingsAssembly == null)
            {
                MappingsAssembly = typeof(TargetDatabaseHibernateConfig).Assembly;
            }

            return cfg;
        }
    }
}
