/*
 * Packs every file under basePath into the content folder of a .nupkg and writes it into
 * artifactDirectory. The package metadata is built from the given id and version, one author name
 * from GetAuthor, and a description that depends on whether a reversal source is passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using NuGet.Packaging;
using NuGet.Versioning;

namespace EldeTia.PackageManager
{
    public class PackageBuilder : IPackageBuilder
    {
        public void CreateNuGetPackage(
                  string basePath,
                            string packageId,
                            string packageVersion,
                            string artifactDirectory,
                            ILogger logger,
                            string reversalSource = null)
        {
            List<string> authors = [GetAuthor()];
            NuGetVersion version = new(packageVersion);
            // The file name uses the normalized version string, so id "App" with version "1.2"
            // becomes "App.1.2.0.nupkg". The NuGetVersion constructor above throws if
            // packageVersion cannot be parsed.
            string artifactFileName = $"{packageId}.{version.ToNormalizedString()}.nupkg";

            StringBuilder desc = new StringBuilder();
            desc.Append("EldeTia ");
            // A null, empty or whitespace-only reversalSource counts as absent, which gives the
            // description "EldeTia Deployment Package".
            if (!string.IsNullOrWhiteSpace(reversalSource))
            {
                desc.Append("Reversal Package: " + reversalSource);
            }
            else
            {
                desc.Append("Deployment Package");
            }

            ManifestMetadata manifestMetadata = new ManifestMetadata()
            {
                Authors = authors,
                Version = version,
                Description = desc.ToString(),
                Id = packageId
            };

            NuGet.Packaging.PackageBuilder packageBuilder = new NuGet.Packaging.PackageBuilder();
            packageBuilder.PopulateFiles(
                basePath,
                [
                    new ManifestFile()
                    {
                    // The "**" glob takes all files recursively under basePath and places them
                    // under the package's "content" folder.
                    Source = "**",
                        Target = "content"
                    }
                ]);
            packageBuilder.Populate(manifestMetadata);

            string outputFile = Path.Combine(artifactDirectory, artifactFileName);
            logger.LogInformation($"Creating the nuget package file '{outputFile}'");
            using FileStream stream = File.Create(outputFile);
            packageBuilder.Save(stream);
        }

        private static string GetAuthor()
        {
            string author = Environment.UserName;
            try
            {
                // The Windows identity is only a fallback when the environment user name is blank.
                // Any exception from that lookup is ignored, so the result can still be blank.
                if (string.IsNullOrWhiteSpace(author) && OperatingSystem.IsWindows())
                {
                    author = WindowsIdentity.GetCurrent().Name;
                }
            }
            catch (Exception)
            {
                // swallow
            }
            return author;
        }
    }
}
