namespace EldeTia.Repository.Model.LiteDB
{
	/// <summary>
	/// The schema version of a repository store; a store without one is version 1.
	/// </summary>
	public class DataVersion
	{
		public int Value
		{ get; set; }
	}
}
