namespace EldeTia.SqlServer
{
    /// <summary>
    /// Resolves host names used when deriving a service principal name.
    /// </summary>
    internal interface ISpnDnsResolver
    {
        /// <summary>
        /// Resolve <paramref name="host"/> and return its canonical host name.
        /// </summary>
        string ResolveCanonical(string host);

        /// <summary>
        /// Qualify a short (single-label) host name with the DNS domain.
        /// </summary>
        string QualifyShortName(string host);

        /// <summary>
        /// Reverse-resolve an IP literal (IPv4 or IPv6) to its host name.
        /// </summary>
        string ReverseResolve(string ipLiteral);
    }
}
