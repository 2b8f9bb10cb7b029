/*
 * Cardinality between two related items, with None meaning no relationship.
 */
namespace EldeTia.Database.Template
{
	public enum Relationship
	{
		OneToMany,
		OneToOne,
		ManyToOne,
		None
	}
}
