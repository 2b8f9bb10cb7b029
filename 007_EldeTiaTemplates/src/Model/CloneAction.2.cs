/*
 * Declares clone actions and whether a definition is stored inline or shared.
 */
namespace EldeTia.Templates.Model
{
	public enum CloneAction
	{
		Keep,
		NewGuid,
		Null,
		Edit
	}

	public enum DefinitionStorage
	{
		Inline,
		Shared
	}
}
