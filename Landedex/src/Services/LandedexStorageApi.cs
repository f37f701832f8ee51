/*
 * Client for a storage server that authorises each request through a signed, expiring URL.
 * GetTempUrl signs the HTTP method, an expiry time and the normalised container and object path
 * with an RSA key. Every container and object call below builds its request URL through GetTempUrl
 * with a one-minute lifetime. JSON responses are read into string dictionaries or
 * CloudStorageObject lists, and each call opens and disposes its own HttpClient.
 */
using Landedex.Utilities;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Landedex.Services
{

	public class LandedexStorageApi
	{
		private string _serverUrl;
		private string _signingKeyBase64;

		public LandedexStorageApi(string serverUrl, string signingKeyBase64)
		{
			this._serverUrl = serverUrl;
			this._signingKeyBase64 = signingKeyBase64;
		}

		/// <summary>
		/// Returns null for a 404, so callers can treat a missing container as absent rather than
		/// as an error; any other failure status throws. Each top-level JSON property becomes one
		/// dictionary entry, and non-string values are turned into their JSON text.
		/// </summary>
		public async Task<Dictionary<string, string>> GetContainerMetaData(string containerName)
		{
			using (var client = GetClient())
			{
				string url = GetTempUrl("GET", containerName, "", 1);
				// The signed URL already carries a query string, so the extra parameter is
				// appended with &.
				using (HttpResponseMessage response = await client.GetAsync(url + "&comp=metadata"))
				{
					if (response.StatusCode == HttpStatusCode.NotFound)
						return null;

					response.EnsureSuccessStatusCode();

					
					var metaData = await response.Content.ReadAsAsync<JObject>();
					var metaDataDictionary = new Dictionary<string, string>();
					foreach (JToken child in metaData.Children())
					{
						var childProperty = (JProperty)child;
						metaDataDictionary[childProperty.Name] = childProperty.Value.ToString();
					}
					return metaDataDictionary;
				}
			}
		}

		public async Task CreateContainer(string containerName, Dictionary<string, string> metadata = null)
		{
			using (var client = GetClient())
			{
				// Each metadata pair is sent as a request header named with
				// CONTAINER_META_HEADER_PREFIX, e.g. key Quota-Bytes becomes header
				// X-Container-Meta-Quota-Bytes. The body is an empty JSON object.
				if (metadata != null)
				{
					foreach (var metadataKey in metadata.Keys)
						client.DefaultRequestHeaders.Add(CONTAINER_META_HEADER_PREFIX + metadataKey, metadata[metadataKey]);
				}
                string url = GetTempUrl("POST", containerName, "", 1);
				using (HttpResponseMessage response = await client.PostAsJsonAsync(url, new { }))
				{
					response.EnsureSuccessStatusCode();
				}	
			}
		}

		public async Task UpdateContainerMetadata(string containerName, Dictionary<string, string> metadata = null)
		{
			using (var client = GetClient())
			{
				// Uses the same header scheme as CreateContainer, sent with PUT instead of POST.
				if (metadata != null)
				{
					foreach (var metadataKey in metadata.Keys)
						client.DefaultRequestHeaders.Add(CONTAINER_META_HEADER_PREFIX + metadataKey, metadata[metadataKey]);
				}
                string url = GetTempUrl("PUT", containerName, "", 1);
				using (HttpResponseMessage response = await client.PutAsJsonAsync(url, new { }))
				{
					response.EnsureSuccessStatusCode();
				}	
			}
		}

		public async Task<IEnumerable<Landedex.Models.CloudStorageObject>> ListObjects(string containerName, string prefix, bool includeMetadata)
		{
			using (var client = GetClient())
			{
				// The prefix is URL-encoded, and string formatting writes the flag as True or
				// False.
				string url = string.Format("{0}&prefix={1}&include-metadata={2}",  GetTempUrl("GET", containerName, "", 1), WebUtility.UrlEncode(prefix), includeMetadata);
				using (HttpResponseMessage response = await client.GetAsync(url))
				{
					response.EnsureSuccessStatusCode();
					var blobs = await response.Content.ReadAsAsync<JObject[]>();
					List<Landedex.Models.CloudStorageObject> result = new List<Landedex.Models.CloudStorageObject>();
					foreach (var blob in blobs)
					{
						var storageObject = new Landedex.Models.CloudStorageObject()
						{
							FileName = blob.Value<string>("blobUrl"),
							Size = blob.Value<long>("size")
						};
						storageObject.Metadata = new Dictionary<string, string>();
						// Entries without metadata still get an empty dictionary, so callers can
						// look up keys without a null check.
						if (blob["metadata"] != null && blob["metadata"].HasValues)
						{
							foreach (JToken child in blob["metadata"].Children())
							{
								var childProperty = (JProperty)child;
								storageObject.Metadata[childProperty.Name] = childProperty.Value.ToString();
							}
						}
						result.Add(storageObject);
					}
					return result;
				}
			}
		}

		public async Task DeleteObject(string containerName, string blobUrl)
		{
			using (var client = GetClient())
			{
				string url = GetTempUrl("DELETE", containerName, blobUrl, 1);
				using (HttpResponseMessage response = await client.DeleteAsync(url))
				{
					response.EnsureSuccessStatusCode();
				}
			}
		}

		public async Task DeleteContainer(string containerName)
		{
			using (var client = GetClient())
			{
				string url = GetTempUrl("DELETE", containerName, "", 1);
				using (HttpResponseMessage response = await client.DeleteAsync(url))
				{
					response.EnsureSuccessStatusCode();
				}
			}
		}

		private HttpClient GetClient()
		{
			// Creates a new handler and client for each call. Passing true makes the client
			// dispose the handler along with itself.
			HttpClientHandler handler = new HttpClientHandler();
			var client = new HttpClient(handler, true);
			return client;
		}

		public string GetTempUrl(string method, string containerName, string filePath, int expirationMinutes)
		{
			// Expiry is Unix seconds plus the lifetime, e.g. with expirationMinutes 1 the URL
			// stops being valid 60 seconds after it is created.
			long expiresEpochTime = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds) + expirationMinutes * 60;

			// The signed text is the four values joined by newlines, with the file path
			// segment-encoded. A server checking the signature must rebuild exactly this text, so
			// changing the order or the normalisation breaks every URL.
			string data = string.Format("{0}\n{1}\n{2}\n{3}", method, expiresEpochTime, SanitizePathPart(containerName), EncodeFileName(SanitizePathPart(filePath)));

			string signature = GenerateSignature(data);

			// The object path is appended only when it is non-empty after sanitising, so
			// container-level URLs end at the container name. The signature is URL-encoded because
			// Base64 can contain +, / and =.
			return string.Format("{0}/storage/{1}{2}?et={3}&sig={4}", _serverUrl.Trim('/'), SanitizePathPart(containerName), SanitizePathPart(filePath) != "" ? "/" + SanitizePathPart(filePath) : "", expiresEpochTime, WebUtility.UrlEncode(signature));
		}

		private string GenerateSignature(string data)
		{
			// The key is Base64 of UTF-8 XML describing the RSA private key. The data is signed
			// over its SHA-1 hash, and the signature is returned as Base64.
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

			string privateKeyXml = Encoding.UTF8.GetString(Convert.FromBase64String(_signingKeyBase64));
			rsa.FromXmlStringCore(privateKeyXml);

			byte[] signedData = rsa.SignData(Encoding.UTF8.GetBytes(data), SHA1.Create());
			return Convert.ToBase64String(signedData);
		}

		/// <summary>
		/// Each segment is encoded on its own so the slashes between segments survive, e.g. "a
		/// b/c.txt" becomes "a+b/c.txt".
		/// </summary>
		protected string EncodeFileName(string fileName)
		{
			var pathParts = fileName.Split('/');
			var encodedPathParts = pathParts.Select(p => System.Web.HttpUtility.UrlEncode(p)).ToArray();
			return string.Join("/", encodedPathParts);
		}
		
		/// <summary>
		/// Null becomes empty, backslashes become slashes, and outer whitespace and slashes are
		/// trimmed, e.g. " \dir\file\ " becomes "dir/file".
		/// </summary>
		private string SanitizePathPart(string s)
		{	
			if (s == null)
				return "";
			return s.Replace('\\', '/').Trim().Trim('/');
		}

		public class ContainerObject
		{
			public string Name { get; }
			public long Size { get; }
			public DateTimeOffset LastModified { get; }
		}

		public const string CONTAINER_META_HEADER_PREFIX = "X-Container-Meta-";
	}
}
