/*
 * The two kinds a template component can be: data or object.
 */
namespace EldeTia.Database.Template
{
	public enum ComponentType
	{
		DataComponent,
		ObjectComponent
	}
}
