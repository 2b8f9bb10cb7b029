/*
 * Declares a single immutable positional record of six values, with no members beyond what the
 * record generates.
 */
namespace EldeTia.Repository.Model;

/// <summary>
/// Two instances are equal when all six values match, with the strings compared case-sensitively.
/// </summary>
public sealed record ComponentRekey(string Category,
                                    bool IsPersonal,
                                    string Name,
                                    string OldFileName,
                                    string FileName,
                                    bool Dropped);
