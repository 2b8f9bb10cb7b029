/*
 * Contract for fetching license details from a server through an optional proxy, reporting results
 * and errors by callbacks.
 */
using System.Net;

namespace EldeTia.LicenseManager.Services.Interfaces;

public interface ILicenseConnectionService {
    Task<bool> TryGetLicenseDetailsAsync(string licenseServerUrl, NetworkCredential serverCredentials, string proxyHost, 
        int proxyPort, ICredentials proxyCredentials, Action<Model.LicenseDetails> callback, Action<Exception> errorAction);
}
