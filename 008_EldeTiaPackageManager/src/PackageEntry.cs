/*
 * Holds one package's display data for data binding: identity, title, description, version text,
 * authors, source and a prerelease flag. Each setter raises PropertyChanged with the property's
 * name. The constructor derives both the identity and the version text from the first element of
 * the versions list. Equality and hashing depend only on Identity, so two entries with the same
 * identity but different titles or sources compare equal.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using NuGet.Configuration;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace EldeTia.PackageManager
{
    public class PackageEntry : INotifyPropertyChanged
    {
        private PackageIdentity _identity;
        private string _title = string.Empty;
        private string _description = string.Empty;
        private string _version = string.Empty;
        private string _authors = string.Empty;
        private PackageSource _packageSource;
        private bool _includePrerelease;
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public PackageIdentity Identity
        {
            get => _identity;
            set { _identity = value; OnPropertyChanged(nameof(Identity)); }
        }
        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(nameof(Title)); }
        }
        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); }
        }
        public string Version
        {
            get => _version;
            set { _version = value; OnPropertyChanged(nameof(Version)); }
        }
        public string Authors
        {
            get => _authors;
            set { _authors = value; OnPropertyChanged(nameof(Authors)); }
        }
        public PackageSource PackageSource
        {
            get => _packageSource;
            set
            {
                // PackageSource and IncludePrerelease only raise PropertyChanged when the value
                // actually differs. The other setters raise it on every assignment, even when the
                // value is unchanged.
                if (_packageSource != value)
                {
                    _packageSource = value;
                    OnPropertyChanged(nameof(PackageSource));
                }
            }
        }
        public bool IncludePrerelease
        {
            get => _includePrerelease;
            set
            {
                if (_includePrerelease != value)
                {
                    _includePrerelease = value;
                    OnPropertyChanged(nameof(IncludePrerelease));
                }
            }
        }
        /// <summary>
        /// After construction this is never null: a null versions argument becomes an empty list.
        /// </summary>
        public List<NuGetVersion> Versions { get; }
        public PackageEntry(
            string identity,
            string title,
            string description,
            List<NuGetVersion> versions,
            PackageSource packageSource,
            bool includePrerelease)
        {
            // The identity takes the first version in the list as given, not the highest one. A
            // null or empty list gives an identity with a null version. The constructor writes the
            // identity and package source fields directly, and any events raised through the other
            // setters have no listeners yet.
            _identity = new PackageIdentity(identity, versions?.FirstOrDefault());
            Title = title;
            Description = description;
            Versions = versions ?? [];
            // For versions [2.0.0, 1.5.0] this yields "2.0.0". For a null or empty list it yields
            // an empty string.
            Version = versions?.FirstOrDefault()?.ToString() ?? string.Empty;
            _packageSource = packageSource;
            IncludePrerelease = includePrerelease;
        }

        #region Overrides

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj is not PackageEntry other) return false;
            // Delegates to PackageIdentity's own equality, so title, description and source are
            // ignored.
            return Equals(Identity, other.Identity);
        }

        public override int GetHashCode()
        {
            // A null Identity hashes to 0, which keeps the hash consistent with Equals.
            return Identity?.GetHashCode() ?? 0;
        }

        #endregion
    }
}
