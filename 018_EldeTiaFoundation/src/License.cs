/*
 * Wraps a CryptoLicensing license object as one shared instance whose key comes from a registry
 * value named LICENSE, read through RegistryHelper. The first access to Instance builds it and
 * loads the license. UpdateLicenseKey stores a new key in the registry, rebuilds the license and
 * raises PropertyChanged, while UpdateSessionLicenseKey rebuilds it without storing the key. The
 * read-only properties and IsLicenseValid query the current license object, turning its status
 * into a message and its feature numbers into a LicenseType. Every member except LicenseKey reads
 * _license, so each relies on the constructor having loaded one.
 */
namespace EldeTia.Foundation
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using LogicNP.CryptoLicensing;

    /// <summary>
    /// License, using the CryptoLicensing service.
    /// </summary>
    public class License : INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// The statuses are cast from numbers so they can be used as constant case labels in Status
        /// and as comparison values in IsLicenseValid.
        /// </summary>
        private const LicenseStatus StatusValid = (LicenseStatus)0;
        private const LicenseStatus StatusNotValid = (LicenseStatus)16;
        private const LicenseStatus StatusKeyCancelled = (LicenseStatus)64;
        private const LicenseStatus StatusKeyBlacklisted = (LicenseStatus)128;
        private const LicenseStatus StatusKeyExpired = (LicenseStatus)512;
        private const LicenseStatus StatusKeyInvalid = (LicenseStatus)4096;
        private const LicenseStatus StatusTimeRestricted = (LicenseStatus)524288;

        /// <summary>
        /// Created on first use by Instance; the constructor is private, so Instance is the only
        /// way to get a License.
        /// </summary>
        private static License _instance;

        /// <summary>
        /// Holds the key in use. When it is empty or whitespace, GetLicenseFromReg reads the key
        /// from the registry instead.
        /// </summary>
        private string _licenseKey = null;
        private CryptoLicense _license = null;
        private RegistryHelper registryHelper = new RegistryHelper();
        #endregion

        private License()
        {
            LoadLicense();
        }

        private CryptoLicense GetLicenseFromReg()
        {
            // A key set by either update method takes precedence, so the registry is read only
            // while no key has been supplied. If the registry value is missing, the key stays
            // null.
            if (string.IsNullOrWhiteSpace(_licenseKey))
            {
                _licenseKey = registryHelper.Read("LICENSE");
            }

            // Each call builds a new license object, which is why both update methods dispose the
            // previous one before replacing it.
            CryptoLicense cl = new CryptoLicense(_licenseKey, "YOUR_CRYPTOLICENSING_VALIDATION_KEY");
            cl.LicenseServiceURL = "http://licensing.example/wcf/service.svc";
            return cl;
        }

        #region Properites

        public static License Instance
        {
            get
            {
                // The first call constructs the instance, and the constructor loads the license
                // from the registry.
                if (_instance == null) _instance = new License();
                return _instance;
            }
        }

        /// <summary>
        /// Updates the license key.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        public void UpdateLicenseKey(string licenseKey)
        {
            _licenseKey = licenseKey;

            // RegistryHelper upper-cases the value name on both write and read, so this stored key
            // is what a later GetLicenseFromReg finds when no key is held in memory.
            registryHelper.Write("LICENSE", _licenseKey);

            // Releases the old license before GetLicenseFromReg returns a fresh one built from the
            // new key.
            if (this._license != null) this._license.Dispose();

            this._license = GetLicenseFromReg();
            // Listeners are notified under the name ValidLicense. The session variant below raises
            // no notification.
            RaisePropertyChanged("ValidLicense");
        }

        /// <summary>
        /// Updates the session license key.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        public void UpdateSessionLicenseKey(string licenseKey)
        {
            // Works like UpdateLicenseKey, except the key is not written to the registry, so it
            // lasts only for this process.
            _licenseKey = licenseKey;

            if (this._license != null) this._license.Dispose();

            this._license = GetLicenseFromReg();
        }

        public string LicenseKey
        {
            get { return _licenseKey; }
        }

        /// <summary>
        /// Loads the license.
        /// </summary>
        public void LoadLicense()
        {
            // Does nothing when a license is already loaded. After construction, a changed
            // registry value is picked up only through the update methods.
            if (this._license == null) this._license = GetLicenseFromReg();
        }

        /// <summary>
        /// Gets the expiry date.
        /// </summary>
        /// <value>The expiry date.</value>
        public DateTime ExpiryDate
        {
            get { return this._license.DateExpires; }
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <value>The status.</value>
        public string Status
        {
            get
            {
                // Each of the seven listed statuses maps to a fixed message; any other value gives
                // "Unknown".
                switch (this._license.Status)
                {
                    case StatusNotValid:
                        return "Licence not valid";
                    case StatusValid:
                        return "Licence valid";
                    case StatusTimeRestricted:
                        return "Licence valid - TimeRestricted";
                    case StatusKeyInvalid:
                        return "Invalid Licence Key";
                    case StatusKeyExpired:
                        return "Expired Licence Key";
                    case StatusKeyCancelled:
                        return "Cancelled Licence Key";
                    case StatusKeyBlacklisted:
                        return "Blacklisted Licence Key";
                    default:
                        return "Unknown";
                }
            }
        }

        /// <summary>
        /// Gets the licensed to.
        /// </summary>
        /// <value>The licensed to.</value>
        public string LicensedTo
        {
            get { return this._license.GetUserDataFieldValue("CustomerName", "Userdata"); }
        }

        /// <summary>
        /// Gets the type of the license.
        /// </summary>
        /// <value>The type of the license.</value>
        public LicenseType LicenseType
        {
            get
            {
                // Features are tested in order from 1 to 5 and the first one present wins. For
                // example, a license with both features 1 and 3 reports Standard. If none of 1
                // through 5 is present, the result is Unlicensed.
                if (this._license.IsFeaturePresentEx(1)) return LicenseType.Standard;

                if (this._license.IsFeaturePresentEx(2)) return LicenseType.Professional;

                if (this._license.IsFeaturePresentEx(3)) return LicenseType.Enterprise;

                if (this._license.IsFeaturePresentEx(4)) return LicenseType.Evaluation;

                if (this._license.IsFeaturePresentEx(5)) return LicenseType.Trial;

                return LicenseType.Unlicensed;
            }
        }

        public bool DebugModeEnabled
        {
            // IsLicenseValid uses this to accept a time-restricted license.
            get { return this._license.IsFeaturePresentEx(6); }
        }

        public bool IsTrial
        {
            // True only when LicenseType resolves to Trial, meaning feature 5 is present and
            // features 1 to 4 are absent.
            get { return LicenseType.Trial.Equals(LicenseType); }
        }
        #endregion

        /// <summary>
        /// Determines whether [is license valid].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is license valid] [the specified license]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsLicenseValid()
        {
            // Only an exact match on the valid status passes. A time-restricted license also
            // passes when DebugModeEnabled is true, and every other status fails.
            if (this._license.Status == StatusValid)
            {
                return true;
            }
            //allow debug version to start
            else if (this._license.Status == StatusTimeRestricted && DebugModeEnabled)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Targets the event's backing field, so subscribers are left out if the object is
        /// serialized.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            this._license.Dispose();
        }

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs" /> instance containing the event data.</param>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Copies the delegate to a local, so a handler unsubscribing between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, e);
            }
        }
    }   
}
