/*
 * Relationship kinds between tables, including None when there is none.
 */
namespace EldeTia.Templates.Model
{
    public enum Relationship
    {
        OneToMany,
        OneToOne,
        ManyToOne,
        None,
    }
}
