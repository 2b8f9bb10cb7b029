/*
 * Computes MD5 hex digests of concatenated criterion values, either locally or through Oracle.
 * Compute joins the values with no separator and hashes their UTF-8 bytes. DiscoverHashesAsync
 * runs one bound SELECT per request on a background task and maps each OldHash to the hash the
 * server returns.
 */
using System.Data;
using EldeTia.Common;
using EldeTia.Foundation.Database.Interfaces;
using System.Text;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle;

public sealed class OracleHashDiscoveryService:IHashDiscoveryService {
	public DatabaseVendor DatabaseVendor=>DatabaseVendor.Oracle;
	public string? Compute(IReadOnlyList<HashCriterion> criteria) {
		if(criteria is null||criteria.Count==0) {
			return null;
		}
		var builder=new StringBuilder();
		foreach(var criterion in criteria) {
			if(criterion.Value is null) {
				return null;
			}
			foreach(var character in criterion.Value) {
				// Any non-ASCII character makes the result null, as does a null value or an empty
				// criteria list.
				if(character>127) {
					return null;
				}
			}

			_=builder.Append(criterion.Value);
		}
		// For example, values "ab" and "c" hash the string "abc", which is returned as uppercase
		// hex.
		return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
	}
	public Task<IReadOnlyDictionary<string,string?>> DiscoverHashesAsync(IDatabaseSession session,IReadOnlyList<HashDiscoveryRequest> requests,CancellationToken cancellationToken) {
		ArgumentNullException.ThrowIfNull(session);
		ArgumentNullException.ThrowIfNull(requests);
		return Task.Run<IReadOnlyDictionary<string,string?>>(() => {
			var results=new Dictionary<string,string?>(StringComparer.Ordinal);
		if(requests.Count==0) {
			return results;
		}
		using(var connection=session.GetConnection()) {
			if(connection.State!=ConnectionState.Open) {
				connection.Open();
			}
			foreach(var request in requests) {
				cancellationToken.ThrowIfCancellationRequested();
				// Once an OldHash has a result, later requests carrying the same OldHash are
				// skipped.
				if(request.Criteria.Count==0||results.ContainsKey(request.OldHash)) {
					continue;
				}
				using var command=(OracleCommand)connection.CreateCommand();
				var concatenated=new StringBuilder();
				for(var index=0;index<request.Criteria.Count;index++) {
					if(index>0) {
						_=concatenated.Append(" || ");
					}
					var parameterName="p"+index;
					_=concatenated.Append(':').Append(parameterName);
					// Two criteria give ":p0 || :p1", and BindByName below matches each parameter
					// to its placeholder by name.
					command.Parameters.Add(new OracleParameter(parameterName,request.Criteria[index].Value));
				}
				command.BindByName=true;
				command.CommandText=$"SELECT RAWTOHEX(STANDARD_HASH({concatenated}, 'MD5')) FROM DUAL";
				var value=command.ExecuteScalar();
				// A null or empty result leaves the OldHash out of the dictionary instead of
				// mapping it to null.
				if(value is null or DBNull) {
					continue;
				}
				var hash=value.ToString();
				if(string.IsNullOrEmpty(hash)) {
					continue;
				}
				results[request.OldHash]=hash;
			}
			return results;
		}
		},cancellationToken);
	}
}
