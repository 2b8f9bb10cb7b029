/*
 * FluentNHibernate mapping of Version to the "Version" table, keyed by Name (up to 100
 * characters), with Value beside it.
 */
using EldeTia.Data.Model;
using FluentNHibernate.Mapping;

namespace EldeTia.Data.Mappings
{
    public class VersionMap : ClassMap<Version>
    {
        public VersionMap()
        {
            Table("Version");
            Id(x => x.Name)
                .Column("Name")
                .Length(100);
            Map(x => x.Value)
                .Column("Value");
        }
    }
}
