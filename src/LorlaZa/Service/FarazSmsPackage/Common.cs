/*
 * Models and a client for a JSON SMS web service that sends plain or pattern-based messages and
 * reads the account credit. SmsService turns a send model into an anonymous payload and builds an
 * authorised request with CreateRequest. It sends the request through one static HttpClient and
 * parses the reply into SmsResponse or SmsCreditResponse. Network or parse failures come back as a
 * response object carrying the exception text rather than as a thrown exception.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LorlaZa.FarazSmsPackage
{
    public class SendSmsModel
    {
        public string Message { get; set; }
        public string[] Recipients { get; set; }
    }

    public class SendSmsWithPatternModel
    {
        public string PatternCode { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so a model with no values set serializes values as {}
        /// rather than null.
        /// </summary>
        public Dictionary<string, string> PatternData { get; set; } = new Dictionary<string, string>();
        public string[] Recipients { get; set; }
    }

    public class SmsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public SmsResponseData Data { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("meta")]
        public SmsResponseMeta Meta { get; set; }
    }

    public class SmsResponseData
    {
        [System.Text.Json.Serialization.JsonPropertyName("message_outbox_ids")]
        public int[] Message_Outbox_Ids { get; set; }
    }

    /// <summary>
    /// Status stays false when the reply omits it, and also when the response is built from a
    /// caught exception.
    /// </summary>
    public class SmsResponseMeta
    {
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public bool Status { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string Message { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message_code")]
        public string Message_Code { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("errors")]
        public SmsResponseMetaError Errors { get; set; }
    }

    public class SmsResponseMetaError
    {
        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string[] Message { get; set; }
    }

    public class SmsCreditResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public SmsCreditData Data { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("meta")]
        public SmsResponseMeta Meta { get; set; }
    }

    public class SmsCreditData
    {
        [System.Text.Json.Serialization.JsonPropertyName("credit")]
        public double Credit { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("yesterday_credit")]
        public double Yesterday_Credit { get; set; }
    }

    public class SmsService
    {
        private readonly string _apiKey;
        private readonly string _endPoint;
        private readonly string _senderNumber;
        /// <summary>
        /// Shared by every SmsService instance, so endpoint, key and headers are set per request
        /// and never on the client itself.
        /// </summary>
        private static readonly HttpClient _client;

        static SmsService()
        {
            _client = new HttpClient();
        }

        public SmsService(string endPoint, string senderNumber, string apiKey)
        {
            _apiKey = apiKey;
            _senderNumber = senderNumber;
            // Trailing slashes are trimmed so CreateRequest can always join with one slash:
            // "base/" becomes "base", and "send" then yields "base/send". A null endPoint throws
            // here.
            _endPoint = endPoint.TrimEnd('/');
        }

        public Task<SmsCreditResponse> GetCreditAsync()
        {
            var request = CreateRequest(HttpMethod.Get, "payment/credit/mine");
            return GetCredit(request);
        }

        public Task<SmsResponse> SendWithPatternAsync(SendSmsWithPatternModel model)
        {
            // The pattern payload passes the recipients array directly as recipient, unlike
            // SendAsync, which nests it under recipients.
            var content = new
            {
                type = "pattern",
                sender = _senderNumber,
                recipient = model.Recipients,
                pattern_code = model.PatternCode,
                values = model.PatternData
            };

            var request = CreateRequest(HttpMethod.Post, "send", content);
            return SendAsyncInternal(request);

        }

        /// <summary>
        /// ارسال پیام متنی
        /// </summary>
        public Task<SmsResponse> SendAsync(SendSmsModel model)
        {
            // The recipients are wrapped in an object, so the JSON is recipient: { recipients:
            // [...] } rather than a bare array.
            var content = new
            {
                type = "webservice",
                sender = _senderNumber,
                recipient = new { recipients = model.Recipients },
                message = model.Message
            };

            var request = CreateRequest(HttpMethod.Post, "send", content);
            return SendAsyncInternal(request);
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string relativeUrl, object content = null)
        {
            var request = new HttpRequestMessage(method, $"{_endPoint}/{relativeUrl}");
            request.Headers.Clear();
            // The raw key is added without validation, so the header value is sent exactly as
            // given, with no scheme parsing.
            request.Headers.TryAddWithoutValidation("Authorization", _apiKey);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // Only POST calls pass content, so the GET credit request carries no body.
            if (content != null)
            {
                // Default serializer options keep the anonymous property names exactly as written,
                // such as pattern_code and values.
                var jsonContent = JsonSerializer.Serialize(content);
                request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            }

            return request;
        }

        private async Task<SmsResponse> SendAsyncInternal(HttpRequestMessage request)
        {
            try
            {
                // The HTTP status code is not checked, so any JSON body is deserialized, including
                // error replies.
                var response = await _client.SendAsync(request).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Case-insensitive matching sits on top of the JsonPropertyName attributes, which
                // already map the snake_case names.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var smsResponse = JsonSerializer.Deserialize<SmsResponse>(responseBody, options);
                return smsResponse;
            }
            catch (System.Exception ex)
            {

                // Any exception, whether from the network or from invalid JSON, becomes a response
                // whose Meta.Message holds the exception text and whose Data is null.
                return new SmsResponse { Meta = new SmsResponseMeta { Message = ex.Message } };
            }
        }

        private async Task<SmsCreditResponse> GetCredit(HttpRequestMessage request)
        {
            try
            {
                var response = await _client.SendAsync(request).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // The same flow as SendAsyncInternal, but the body is parsed as SmsCreditResponse.
                var smsResponse = JsonSerializer.Deserialize<SmsCreditResponse>(responseBody, options);
                return smsResponse;
            }
            catch (System.Exception ex)
            {
                // As with sending, a failure yields a response with null Data and only
                // Meta.Message set.
                return new SmsCreditResponse { Meta = new SmsResponseMeta { Message = ex.Message } };
            }
        }
    }
}
