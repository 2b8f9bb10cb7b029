/*
 * Builds and parses SVN connection settings as a '~'-separated list of KEY=value pairs. One
 * constructor sets the fields directly; the other hands the string to the ConnectionString setter,
 * which parses it. The getter always writes PROV, URL, PATH, AUTH, USR and PW in that order, each
 * followed by '~', and writes the password through EncryptPassword. The setter reads the password
 * back through DecryptPassword.
 */
namespace EldeTia.Foundation.VersionControl
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using Base;
	using Catel.Logging;
	using Core.Utils;

	public class SvnConnectionString : BaseConnectionString
	{
		private static readonly char cSeparator = '~';
		private static readonly ILog cLog = LogManager.GetCurrentClassLogger();

		private string _mServerUrl;
		private string _mServerPath;
		private Authentication _mAuthentication;
		private string _mUsername;
		private string _mPassword;

		public SvnConnectionString(string connectionDetailsString)
		{
			// Parsing runs through the setter, which logs errors instead of throwing, so a bad
			// string leaves an object with only some fields filled.
			ConnectionString = connectionDetailsString;
		}

		public SvnConnectionString(string serverUrl,
			string serverPath,
			Authentication authentication,
			string username = null, string password = null)
		{
			_mServerUrl = serverUrl;
			_mServerPath = serverPath;
			_mAuthentication = authentication;
			_mUsername = username;
			_mPassword = password;
		}

		public override VersionControlSystem VersionControlSystem
		{
			get { return VersionControlSystem.SVN; }
		}

		public string ServerUrl
		{
			get { return _mServerUrl; }
		}

		public string ServerPath
		{
			get { return _mServerPath; }
		}

		public Authentication Authentication
		{
			get { return _mAuthentication; }
			set { _mAuthentication = value; }
		}

		public string Username
		{
			get { return _mUsername; }
			set { _mUsername = value; }
		}

		public string Password
		{
			get { return _mPassword; }
			set { _mPassword = value; }
		}

		public override string ConnectionName
		{
			get { return string.Format(@"SVN{0}", _mServerUrl); }
		}

		public override string ConnectionString
		{
			get
			{
				var lConnectionSb = new StringBuilder();
				lConnectionSb.Append(@"PROV");
				lConnectionSb.Append(@"=");
				// The setter has no PROV case, so this pair is written but ignored on parse.
				lConnectionSb.Append(VersionControlSystem);
				lConnectionSb.Append(cSeparator);
				lConnectionSb.Append(@"URL");
				lConnectionSb.Append(@"=");
				lConnectionSb.Append(ServerUrl);
				lConnectionSb.Append(cSeparator);
				lConnectionSb.Append(@"PATH");
				lConnectionSb.Append(@"=");
				lConnectionSb.Append(ServerPath);
				lConnectionSb.Append(cSeparator);
				lConnectionSb.Append(@"AUTH");
				lConnectionSb.Append(@"=");
				lConnectionSb.Append(Authentication);
				lConnectionSb.Append(cSeparator);
				lConnectionSb.Append(@"USR");
				lConnectionSb.Append(@"=");
				// A null username or path appends nothing, which gives a pair such as "USR=~".
				lConnectionSb.Append(Username);
				lConnectionSb.Append(cSeparator);
				lConnectionSb.Append(@"PW");
				lConnectionSb.Append(@"=");
				lConnectionSb.Append(EncryptPassword(Password));
				lConnectionSb.Append(cSeparator);
				return lConnectionSb.ToString();
			}
			set
			{
				try
				{
					// Pairs are split on '~' with no escaping; a fragment that does not begin with
					// an upper-case key and '=' is joined back onto the previous pair's value.
					var lText = value.EndsWith(cSeparator.ToString(), StringComparison.Ordinal)
						? value.Substring(0, value.Length - 1)
						: value;
					// For example, "URL=a~b~PATH=p" splits into "URL=a", "b" and "PATH=p". Because
					// "b" has no upper-case key, it is merged, which gives "URL=a~b" and "PATH=p".
					var pairs = new List<string>();
					foreach (var lPart in lText.Split(cSeparator))
					{
						// The first fragment is always added as a pair, even when it does not look
						// like a key.
						if (pairs.Count > 0 && !StartsNewPair(lPart))
							pairs[pairs.Count - 1] += cSeparator + lPart;
						else
							pairs.Add(lPart);
					}
					foreach (var pair in pairs)
					{
						if (string.IsNullOrWhiteSpace(pair))
							continue;

						// A non-empty pair with no '=' makes IndexOf return -1, so Substring
						// throws and the remaining pairs are not parsed.
						var lKey = pair.Substring(0, pair.IndexOf(@"=", StringComparison.Ordinal));
						var lValue = pair.Substring(pair.IndexOf(@"=", StringComparison.Ordinal) + 1);

						// Keys that are not listed, PROV among them, are skipped.
						switch (lKey)
						{
							case @"URL":
								_mServerUrl = lValue;
								break;
							case @"PATH":
								_mServerPath = lValue;
								break;
							case @"AUTH":
								_mAuthentication = EnumUtil.ParseEnum<Authentication>(lValue);
								break;
							case @"USR":
								_mUsername = lValue;
								break;
							case @"PW":
								_mPassword = DecryptPassword(lValue);
								break;
						}
					}
				}
				catch (Exception ex)
				{
					// The exception is swallowed here, and fields assigned before the failure keep
					// their new values.
					cLog.Error(ex);
				}
			}
		}

		/// <summary>
		/// Returns true only when '=' is at index 1 or later and every character before it is in A
		/// to Z. For example, "PW=x" gives true, while "=x" and "Pw=x" give false.
		/// </summary>
		private static bool StartsNewPair(string part)
		{
			var lEq = part.IndexOf(@"=", StringComparison.Ordinal);
			if (lEq <= 0)
				return false;
			for (var i = 0; i < lEq; i++)
			{
				if (part[i] < 'A' || part[i] > 'Z')
					return false;
			}
			return true;
		}
	}
}
