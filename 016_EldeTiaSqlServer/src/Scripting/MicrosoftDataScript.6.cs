using EldeTia.Database.DataScripter.Interfaces;

namespace EldeTia.SqlServer.Scripting;

public partial class MicrosoftDataScript : IScript
{
}
