/*
 * Internal contract with three string-in, string-out host name lookup methods.
 */
namespace EldeTia.SqlServer
{
    internal interface ISpnDnsResolver
    {
        string ResolveCanonical(string host);
        string QualifyShortName(string host);
        string ReverseResolve(string ipLiteral);
    }
}
