/*
 * Sends requests over one HttpConnection, which it owns and disposes. Request serializes the body
 * as JSON, merges default and caller headers, sends through SendRequest and deserializes the
 * reply. UploadAsync posts a file as multipart form data over the same path. SendRequest times
 * each call and logs host, path and duration.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Utility.Json;
using Shared.Utility.Version;

namespace Shared.Communication.Rest
{
    public class RestBase : IDisposable
    {
        private readonly HttpConnection _connection;
        private readonly HttpMimeType _contentType;
        private readonly string _clientVersion;

        public RestBase(HttpConnection connection)
        {
            _connection = connection;
            _contentType = new HttpMimeType("application/json; charset=utf-8");
            // If Current() returns null the version is null, and the User-Agent header ends right
            // after the slash.
            _clientVersion = ApplicationVersion.Current()?.Version;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public JsonRestResult<TContractType> Request<TContractType>(HttpMethod method, string location,
            object postData, HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            // With null postData an empty body of zero bytes is still sent with the JSON content
            // type.
            var data = string.Empty;
            var uri = new HttpUri(location);

            if (postData != null)
            {
                data = Serializer.ToJson(postData);
            }

            var octetsToSend = Encoding.UTF8.GetBytes(data);
            var headers = new HttpHeaderDictionary();
            headers.Add("Accept", "application/json");
            headers.Add("Accept-Charset", "utf-8");
            headers.Add("User-Agent", "EvsatixClient/" + _clientVersion);

            // Caller headers are added after the defaults, and dictionary must not be null.
            foreach (var keyValuePair in dictionary.Headers)
            {
                headers.Add(keyValuePair.Key, keyValuePair.Value);
            }

            var response = SendRequest(method, uri, _contentType, octetsToSend, headers, extraTimeout);

            // An empty reply body gives default(TContractType), which is null for reference types.
            var jsonObject = response.Body.Length != 0 ? Serializer.ToObject<TContractType>(response.Body) : default(TContractType);

            return new JsonRestResult<TContractType>
            {
                JsonObject = jsonObject
            };
        }

        public async Task UploadAsync(string location, string filePath, HttpHeaderDictionary dictionary)
        {
            using (var fileStream = System.IO.File.OpenRead(filePath))
            using (var fileStreamContent = new System.Net.Http.StreamContent(fileStream))
            using (var formData = new System.Net.Http.MultipartFormDataContent())
            {
                // The form field is always named "file" with a fixed filename, whatever filePath
                // is.
                formData.Add(fileStreamContent, "file", "evsatix_logs.zip");

                var headers = new HttpHeaderDictionary();
                headers.Add("User-Agent", "EvsatixClient/" + _clientVersion);

                foreach (var keyValuePair in dictionary.Headers)
                {
                    headers.Add(keyValuePair.Key, keyValuePair.Value);
                }

                // The whole multipart body is buffered in memory, and its Content-Type carries the
                // generated boundary the server needs to split parts.
                var octetsToSend = await formData.ReadAsByteArrayAsync().ConfigureAwait(false);
                var contentType = new HttpMimeType(System.Linq.Enumerable.First(formData.Headers.GetValues("Content-Type")));
                var uri = new HttpUri(location);

                // The response is discarded, and the file stays open until this synchronous send
                // returns.
                SendRequest(HttpMethod.Post, uri, contentType, octetsToSend, headers, 45);
            }
        }

        private HttpResponse SendRequest(HttpMethod method, HttpUri httpUri, HttpMimeType contentType, byte[] octetsToSend,
            HttpHeaderDictionary headers,
            int extraTimeout)
        {
            var timingRequest = new Timing();
            var response = _connection.Request(method, httpUri, contentType, octetsToSend, headers, extraTimeout);
            timingRequest.Stop();

            Log.Debug($"{_connection.Hostname} {httpUri} time:{timingRequest.DiffString()}");
            return response;
        }

        public class JsonRestResult<TContractType>
        {
            public TContractType JsonObject { get; set; }
        }
    }
}
