/*
 * Builds and parses TFS connection settings as '~'-separated KEY=value pairs: PROV, URL, COLL and
 * AUTH, each followed by '~'. The string constructor parses through the ConnectionString setter,
 * which is sealed so subclasses cannot change what that constructor calls. Unlike the SVN form,
 * fragments are not rejoined, so a value containing '~' is cut. The leftover piece then lacks '='
 * and makes parsing throw.
 */
namespace EldeTia.Foundation.VersionControl
{
	using System;
	using System.Text;
	using Base;
	using Catel.Logging;
	using Core.Utils;

	public class TfsConnectionString : BaseConnectionString
	{
		private static readonly char cSeparator = '~';
		private static readonly ILog cLog = LogManager.GetCurrentClassLogger();

		private string _mServerUrl;
		private string _mCollectionName;
		/// <summary>
		/// Windows applies when the two-argument constructor is used or the parsed string has no
		/// AUTH pair. Only the setter can change it.
		/// </summary>
		private Authentication _mAuthentication = Authentication.Windows;

		public TfsConnectionString(string connectionDetailsString)
		{
			ConnectionString = connectionDetailsString;
		}

		public TfsConnectionString(string serverUrl,
			string collectionName)
		{
			_mServerUrl = serverUrl;
			_mCollectionName = collectionName;
		}

		public override VersionControlSystem VersionControlSystem
		{
			get { return VersionControlSystem.TFS; }
		}

		public string ServerUrl
		{
			get { return _mServerUrl; }
		}

		public Authentication Authentication
		{
			get { return _mAuthentication; }
		}

		public string CollectionName
		{
			get { return _mCollectionName; }
			set { _mCollectionName = value; }
		}

		public override string ConnectionName
		{
			get { return string.Format(@"TFS{0}{1}", _mServerUrl, _mCollectionName); }
		}

		public override sealed string ConnectionString
		{
			get
			{
				var lConnectionSb = new StringBuilder();
				lConnectionSb.Append(@"PROV");
				lConnectionSb.Append(@"=");
				lConnectionSb.Append(VersionControlSystem);
				lConnectionSb.Append(cSeparator);
				lConnectionSb.Append(@"URL");
				lConnectionSb.Append(@"=");
				lConnectionSb.Append(ServerUrl);
				lConnectionSb.Append(cSeparator);
				lConnectionSb.Append(@"COLL");
				lConnectionSb.Append(@"=");
				lConnectionSb.Append(CollectionName);
				lConnectionSb.Append(cSeparator);
				lConnectionSb.Append(@"AUTH");
				lConnectionSb.Append(@"=");
				lConnectionSb.Append(Authentication);
				lConnectionSb.Append(cSeparator);
				return lConnectionSb.ToString();
			}
			set
			{
				try
				{
					// The trailing '~' written by the getter produces an empty last element, which
					// the whitespace check skips.
					var pairs = value.Split(cSeparator);
					foreach (var pair in pairs)
					{
						if (string.IsNullOrWhiteSpace(pair))
							continue;

						var lKey = pair.Substring(0, pair.IndexOf(@"=", StringComparison.Ordinal));
						var lValue = pair.Substring(pair.IndexOf(@"=", StringComparison.Ordinal) + 1);

						// PROV and any unknown keys are ignored.
						switch (lKey)
						{
							case @"URL":
								_mServerUrl = lValue;
								break;
							case @"COLL":
								_mCollectionName = lValue;
								break;
							case @"AUTH":
								_mAuthentication = EnumUtil.ParseEnum<Authentication>(lValue);
								break;
						}
					}
				}
				catch (Exception ex)
				{
					// Parse errors are logged and swallowed, so fields assigned before the failing
					// pair keep their values.
					cLog.Error(ex);
				}
			}
		}
	}
}
