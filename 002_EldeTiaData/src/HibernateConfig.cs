/*
 * Builds NHibernate settings for a SQL Server Compact 4.0 database file and turns them into a
 * session factory. SetUpSessionFactory calls LoadConfiguration, which creates the connection
 * settings and then adds the mappings found in MappingsAssembly. SdfFilePath, MappingsAssembly and
 * ShowLogs must therefore be set before either public method is called.
 */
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

namespace EldeTia.Data
{
   public class HibernateConfig
    {
        public bool ShowLogs { get; set; }
        public Assembly MappingsAssembly { get; set; }
        public string SdfFilePath { get; set; }

        public ISessionFactory SetUpSessionFactory()
        {
            var cfg = LoadConfiguration();
            var sessionFactory = cfg.BuildSessionFactory();
            return sessionFactory;
        }

        public Configuration LoadConfiguration()
        {
            var cfg = CreateConfiguration();
            cfg.AddMappingsFromAssembly(MappingsAssembly);
            return cfg;
        }

        private Configuration CreateConfiguration()
        {
            var cfg = new Configuration()
                .SessionFactoryName("default")
                .DataBaseIntegration(c =>
                {
                    c.ConnectionProvider<DriverConnectionProvider>();
                    c.Dialect<MsSqlCe40Dialect>();
                    c.Driver<SqlServerCeDriver>();
                    // Identifiers that clash with SQL keywords are quoted when SQL is generated.
                    c.KeywordsAutoImport = Hbm2DDLKeyWords.AutoQuote;
                    c.IsolationLevel = IsolationLevel.ReadCommitted;
                    // The path goes into the connection string exactly as given; for example,
                    // app.sdf gives "Data Source=app.sdf;".
                    c.ConnectionString = $"Data Source={SdfFilePath};";
                    // The command timeout is in seconds, and up to 20 statements are sent in one
                    // batch.
                    c.Timeout = 10;
                    c.BatchSize = 20;
                    if (ShowLogs)
                    {
                        c.LogFormattedSql = true;
                        c.LogSqlInConsole = true;
                        c.AutoCommentSql = false;
                    }
                });

            return cfg;
        }
    }
}
