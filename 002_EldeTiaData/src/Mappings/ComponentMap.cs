/*
 * Maps the Component entity to the Components table with a two-part key of Category and Name, so
 * NHibernate treats two rows with the same pair as the same entity.
 */
using System;
using FluentNHibernate.Mapping;
using EldeTia.Data.Model;

namespace EldeTia.Data.Mappings
{
    public class ComponentMap : ClassMap<Component>
    {
        public ComponentMap()
        {
            Table("Components");

            CompositeId()
                .KeyProperty(x => x.Category, k => k.Length(100).Access.Property())
                .KeyProperty(x => x.Name, k => k.Length(200).Access.Property());

            Map(x => x.FileName, "FileName").Length(100).Nullable();
            // The VersionStatus property is stored in a column named Version, and VariablesString
            // below is stored in Variables.
            Map(x => x.VersionStatus, "Version").Length(20);
            Map(x => x.ExtractedDate, "ExtractedDate").CustomType<DateTime?>().Nullable();
            Map(x => x.ExtractedFrom, "ExtractedFrom").Length(100).Nullable();
            Map(x => x.VariablesString, "Variables").Length(4000).Nullable();
            Map(x => x.DefinitionId, "DefinitionId").Length(100);
            Map(x => x.UpdatedDate, "UpdatedDate").CustomType<DateTime?>().Nullable();
        }
    }
}
