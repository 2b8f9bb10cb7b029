/*
 * Three outcomes for a lost lookup: WritesNull, WritesAssign or Stops.
 */
namespace EldeTia.Templates.Services
{
    public enum LostLookupOutcome
    {
        WritesNull,

        WritesAssign,

        Stops,
    }
}
