/*
 * Name and integer value pair, read from LiteDB by RepositoryService.GetVersion.
 */
namespace EldeTia.Data.Model
{
    public class Version
    {
        public virtual string Name { get; set; }

        public virtual int Value { get; set; }
    }
}
