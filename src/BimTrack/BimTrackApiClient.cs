/*
 * Calls a project-management REST API for hubs, projects, issues, comments, statuses, users and
 * viewpoints, builds each request URL from the configured base addresses and returns deserialized
 * DTOs. Nearly every call goes through SendAndVerifyResponseAsync, which sends via
 * BimTrackHttpProvider and turns any non-success status into a logged HttpRequestException, and
 * DecodeJsonStream then reads the body with one shared serializer. Issue lists come back as
 * DataPage objects whose next link is computed from the x-pagination header and the request's
 * query string. Callers page through results by passing each page back to GetNextPageAsync.
 * Viewpoint writes are sent as multipart bodies made of JSON metadata plus an optional JPEG.
 */
using Eltador.ViewModels.BimTrack.DTOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Eltador.ViewModels.BimTrack;

public class BimTrackApiClient : IBimTrackApiClient
    {
        /// <summary>
        /// Both base URLs are read from settings on every access and joined directly to relative
        /// paths such as "v3/hubs", so each must end with a path separator for the resulting URL to
        /// be well formed.
        /// </summary>
        private string BaseUrl => _settings.ApiBaseUrl;
        private string BcfBaseUrl => _settings.BcfBaseUrl;
        /// <summary>
        /// Page size for issue lists; GetIssuesInternalAsync caps it at 100, so with 20 each
        /// issue-list request asks for 20 records.
        /// </summary>
        private const int IssueRequestPageSize = 20;
        /// <summary>
        /// Shared PATCH method used by ArchiveIssueAsync and RestoreIssueAsync to send partial
        /// issue updates.
        /// </summary>
        private static readonly HttpMethod PatchMethod = new HttpMethod("PATCH");
        /// <summary>
        /// Content type set on the image part of every multipart viewpoint body built by
        /// BuildViewportContent.
        /// </summary>
        private static readonly MediaTypeHeaderValue JpegMediaType = new MediaTypeHeaderValue("image/jpeg");
        private readonly BimTrackHttpProvider _httpProvider;
        /// <summary>
        /// Used only by GetFileBytesAsync to download files from absolute URLs, such as a
        /// viewpoint's image URL; every other call goes through _httpProvider.
        /// </summary>
        private readonly Eltador.Network.IHttpProvider _rawHttpProvider;
        private readonly ILogger _logger;
        private readonly JsonSerializer _serializer;
        private readonly Eltador.ViewModels.Collaboration.BimTrackSettings _settings;

        public BimTrackApiClient(BimTrackHttpProvider bimTrackHttpProvider, Eltador.Network.IHttpProvider rawHttpProvider, ILogger logger, Eltador.ViewModels.Collaboration.BimTrackSettings settings)
        {
            _settings = settings;
            _httpProvider = bimTrackHttpProvider;
            _rawHttpProvider = rawHttpProvider;
            _logger = logger;
            // One serializer is reused for every response, and Utc handling makes deserialized
            // DateTime values come back in UTC.
            _serializer = new JsonSerializer()
            {
                DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc,
            };
        }
        
        public Task<BimTrackBcfUser> GetCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            // The current user is read from the BCF base URL, not from the v3 API base used by
            // every other call.
            string requestUrl = BcfBaseUrl + "2.1/current-user";
            return RequestObjectAsync<BimTrackBcfUser>(requestUrl, cancellationToken);
        }

        public Task<BimTrackHub[]> GetHubsAsync(CancellationToken cancellationToken = default)
        {
            string requestUrl = BaseUrl + "v3/hubs";
            return RequestObjectAsync<BimTrackHub[]>(requestUrl, cancellationToken);
        }

        public Task<BimTrackHub> GetHubAsync(string hubId, CancellationToken cancellationToken = default)
        {
            string requestUrl = BaseUrl + "v3/hubs/" + hubId;
            return RequestObjectAsync<BimTrackHub>(requestUrl, cancellationToken);
        }

        public Task<BimTrackProject[]> GetProjectsAsync(string hubId, CancellationToken cancellationToken = default)
        {
            string requestUrl = BaseUrl + "v3/hubs/" + hubId + "/projects";
            return RequestObjectAsync<BimTrackProject[]>(requestUrl, cancellationToken);
        }
        
        public Task<BimTrackProject> GetProjectAsync(BimTrackProjectId project, CancellationToken cancellationToken = default)
        {
            string requestUrl = ProjectUri(project);
            return RequestObjectAsync<BimTrackProject>(requestUrl, cancellationToken);
        }

        public Task<DataPage<BimTrackIssue>> GetArchivedIssuesAsync(BimTrackProjectId project, string sortOption, CancellationToken cancellationToken = default)
        {
            return GetIssuesInternalAsync(project, "archivedissues", sortOption, cancellationToken);
        }
        
        public Task<DataPage<BimTrackIssue>> GetIssuesAsync(BimTrackProjectId project, string sortOption, CancellationToken cancellationToken = default)
        {
            return GetIssuesInternalAsync(project, "issues", sortOption, cancellationToken);
        }

        public Task<BimTrackIssue> GetIssueAsync(BimTrackProjectId project, int issueId, CancellationToken cancellationToken = default)
        {
            // additionalIncludes=Viewpoints returns the issue's viewpoints inline;
            // UploadThumbnailAsync relies on this to find an existing viewpoint.
            string requestUrl = $"{ProjectUri(project)}/issues/{issueId}?additionalIncludes=Viewpoints";
            return RequestObjectAsync<BimTrackIssue>(requestUrl, cancellationToken);
        }

        /// <summary>
        /// Fetches the first page of either active ("issues") or archived ("archivedissues")
        /// issues. The server's startRecord begins at 1, while the DataPage offset passed on is 0,
        /// because that offset counts items already handed to the caller.
        /// </summary>
        private async Task<DataPage<BimTrackIssue>> GetIssuesInternalAsync(BimTrackProjectId project, string path, string sortOption, CancellationToken cancellationToken = default)
        {
            int offset = 1;
            // Math.Min keeps the page size at or below 100; with the current constant, count is
            // 20.
            int count = Math.Min(IssueRequestPageSize, 100);
            // sortOption is inserted verbatim into the query string, so it must already be
            // URL-safe.
            string requestUrl = $"{ProjectUri(project)}/{path}?additionalIncludes=Viewpoints&sort={sortOption}&startRecord={offset}&returnCount={count}";
            using HttpRequestMessage request = new(HttpMethod.Get, requestUrl);
            using HttpResponseMessage response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
            return await ParsePageResponseAsync(0, response).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Follows page.NextPage and gives the new page an offset equal to the items seen so far.
        /// For example, a first page at offset 0 holding 20 items yields a second page at offset
        /// 20.
        /// </summary>
        public async Task<DataPage<BimTrackIssue>> GetNextPageAsync(DataPage<BimTrackIssue> page, CancellationToken cancellationToken = default)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, page.NextPage);
            using HttpResponseMessage response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
            return await ParsePageResponseAsync(page.Offset + page.Items.Length, response).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a DataPage from an issue-list response. The x-pagination header must appear
        /// exactly once, because Single throws otherwise, and it must be a JSON object carrying
        /// NextLink and TotalCount.
        /// </summary>
        private async Task<DataPage<BimTrackIssue>> ParsePageResponseAsync(int offset, HttpResponseMessage response)
        {
            dynamic pagination = JObject.Parse(response.Headers.GetValues("x-pagination").Single());
            // The header's NextLink is the fallback; if it is missing or not an absolute URI,
            // nextLink stays null.
            _ = Uri.TryCreate((string)pagination.NextLink, UriKind.Absolute, out Uri nextLink);
            // Otherwise the next link is rebuilt from the URI this response answered, so it keeps
            // the same path, sort and page size and only advances startRecord.
            UriBuilder uriBuilder = new UriBuilder(response.RequestMessage.RequestUri);
            NameValueCollection queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);
            // Both parameters must be present and numeric in the request URI, or int.Parse throws;
            // URLs built by GetIssuesInternalAsync and by this method always carry them.
            int startRecord = int.Parse(queryParams["startRecord"]);
            int returnCount = int.Parse(queryParams["returnCount"]);
            int nextStartRecord = startRecord + returnCount;
            // Example: startRecord 1, returnCount 20 and TotalCount 45 give 21, then 41 on the
            // following page; from 41 the value 61 exceeds 45, so the header's NextLink is kept
            // instead.
            if (nextStartRecord <= (int)pagination.TotalCount)
            {
                queryParams["startRecord"] = nextStartRecord.ToString();
                // Reassigning Query re-encodes every query parameter from the parsed collection.
                uriBuilder.Query = queryParams.ToString();
                nextLink = uriBuilder.Uri;
            }

            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // The body is a plain JSON array of issues, while the paging metadata travels in the
            // header.
            var issues = DecodeJsonStream<BimTrackIssue[]>(stream);
            return new DataPage<BimTrackIssue>(issues, offset, nextLink);
        }

        public Task<BimTrackComment[]> GetIssueCommentsAsync(BimTrackProjectId project, int issueId, CancellationToken cancellationToken = default)
        {
            string requestUrl = $"{ProjectUri(project)}/issues/{issueId}/comments";
            return RequestObjectAsync<BimTrackComment[]>(requestUrl, cancellationToken);
        }

        public async Task<BimTrackComment> CreateIssueCommentAsync(BimTrackProjectId project, int issueId, IssueCommentInput input, CancellationToken cancellationToken = default)
        {
            string requestUrl = $"{ProjectUri(project)}/issues/{issueId}/comments";
            using HttpRequestMessage request = new(HttpMethod.Post, requestUrl)
            {
                Content = ToJsonContent(input),
            };
            // The POST request goes to the overload that takes a request message, so the created
            // comment is deserialized from the response body.
            return await RequestObjectAsync<BimTrackComment>(request, cancellationToken).ConfigureAwait(false);
        }
        
        public Task<BimTrackStatus[]> GetStatusesAsync(BimTrackProjectId project, CancellationToken cancellationToken = default)
        {
            string requestUrl = ProjectUri(project) + "/status";
            return RequestObjectAsync<BimTrackStatus[]>(requestUrl, cancellationToken);
        }

        public Task<BimTrackProjectUser> GetUserAsync(BimTrackProjectId project, int id, CancellationToken cancellationToken = default)
        {
            string requestUrl = $"{ProjectUri(project)}/users/{id}";
            return RequestObjectAsync<BimTrackProjectUser>(requestUrl, cancellationToken);
        }

        public Task<BimTrackProjectUser[]> GetUsersAsync(BimTrackProjectId project, CancellationToken cancellationToken = default)
        {
            string requestUrl = ProjectUri(project) + "/users";
            return RequestObjectAsync<BimTrackProjectUser[]>(requestUrl, cancellationToken);
        }

        /// <summary>
        /// Downloads raw bytes through _rawHttpProvider. Failures surface as
        /// EnsureSuccessStatusCode's HttpRequestException rather than through the logged error path
        /// in SendAndVerifyResponseAsync.
        /// </summary>
        public async Task<byte[]> GetFileBytesAsync(Uri url, CancellationToken cancellationToken = default)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            using HttpResponseMessage response = await _rawHttpProvider.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        private string ProjectUri(BimTrackProjectId project)
        {
            // A null HubId throws ArgumentException before any request is made. For example, HubId
            // 5 and Id 12 give {BaseUrl}v3/hubs/5/projects/12.
            return $"{BaseUrl}v3/hubs/{project.HubId ?? throw new ArgumentException(nameof(project))}/projects/{project.Id}";
        }

        private async Task<T> RequestObjectAsync<T>(string requestUrl, CancellationToken cancellationToken)
        {
            // The GET request is disposed only after the inner call has awaited the response and
            // finished deserializing it.
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            return await RequestObjectAsync<T>(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared read path: send, verify, then deserialize the body as T. The response and its
        /// stream are disposed when this method returns.
        /// </summary>
        private async Task<T> RequestObjectAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using var response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            return DecodeJsonStream<T>(stream);
        }

        /// <summary>
        /// Sends through _httpProvider and, on success, returns the response for the caller to
        /// dispose. On a non-success status the body is read, logged with the status code and URL,
        /// and thrown as an HttpRequestException.
        /// </summary>
        private async Task<HttpResponseMessage> SendAndVerifyResponseAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await _httpProvider.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string responseMessage = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                string exceptionMessage;
                try
                {
                    // Prefers the server's JSON "Message" field. A non-JSON body, a missing field
                    // or a non-string value lands in the catch, and the raw body is used instead.
                    exceptionMessage = JObject.Parse(responseMessage)["Message"].Value<string>();
                }
                catch
                {
                    exceptionMessage = responseMessage;
                }
                _logger.LogError($"{response.StatusCode} status code when requesting {request.RequestUri}\nMessage: {responseMessage}");
                throw new HttpRequestException(exceptionMessage);
            }
            return response;
        }

        /// <summary>
        /// Streams the JSON straight into T without first buffering it as a string; disposing the
        /// readers also closes the stream.
        /// </summary>
        private T DecodeJsonStream<T>(Stream stream)
        {
            using TextReader textReader = new StreamReader(stream);
            using JsonTextReader jsonReader = new JsonTextReader(textReader);
            return _serializer.Deserialize<T>(jsonReader);
        }

        //===================================== MODIFICATIONS ==============================

        public async Task<IssueCreatedResponse> CreateIssueAsync(BimTrackProjectId project, IssueSummaryInput input, CancellationToken cancellationToken = default)
        {
            using HttpRequestMessage request = new(HttpMethod.Post, ProjectUri(project) + "/issues")
            {
                Content = ToJsonContent(input)
            };
            using var response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            return DecodeJsonStream<IssueCreatedResponse>(stream);
        }

        /// <summary>
        /// Replaces the issue summary with PUT; the response is only checked for success and never
        /// read.
        /// </summary>
        public async Task UpdateIssueAsync(BimTrackProjectId project, int issueId, IssueSummaryUpdateInput input, CancellationToken cancellationToken = default)
        {
            using HttpRequestMessage request = new(HttpMethod.Put, new Uri($"{ProjectUri(project)}/issues/{issueId}"))
            {
                Content = ToJsonContent(input)
            };
            await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Archiving is a PATCH of Archived = true on the active issue path, while
        /// RestoreIssueAsync reverses it on the archivedissues path.
        /// </summary>
        public async Task ArchiveIssueAsync(BimTrackProjectId projectId, int issueId, CancellationToken cancellationToken = default)
        {
            var requestUrl = $"{ProjectUri(projectId)}/issues/{issueId}";
            using HttpRequestMessage request = new(PatchMethod, requestUrl)
            {
                Content = ToJsonContent(new { Archived = true })
            };
            using HttpResponseMessage response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
        }

        public async Task RestoreIssueAsync(BimTrackProjectId projectId, int issueId, int restoreStatusId, CancellationToken cancellationToken = default)
        {
            var requestUrl = $"{ProjectUri(projectId)}/archivedissues/{issueId}";
            using HttpRequestMessage request = new(PatchMethod, requestUrl)
            {
                // API v3 does not accept a partial input for this request:
                // both "Archived" and "StatusId" have to be supplied.
                Content = ToJsonContent(new { Archived = false, StatusId = restoreStatusId })
            };
            await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Used only to get the viewpoint's Image.Url before its bytes are downloaded.
        /// </summary>
        private async Task<Viewpoint> GetViewpointAsync(BimTrackProjectId project, int issueId, int viewpointId, CancellationToken cancellationToken = default)
        {
            string requestUrl = $"{ProjectUri(project)}/issues/{issueId}/viewpoints/{viewpointId}";

            using HttpRequestMessage request = new(HttpMethod.Get, new Uri(requestUrl));
            using HttpResponseMessage response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            return DecodeJsonStream<Viewpoint>(stream);
        }

        public async Task<byte[]> GetViewpointImageBytesAsync(BimTrackProjectId project, int issueId, int viewpointId, CancellationToken cancellationToken = default, int noRetries = 0)
        {
            // Retry, because the server can time out right after new viewpoints were uploaded.

            var retryDelay = TimeSpan.FromSeconds(2);
            // noRetries counts extra attempts, so the loop runs noRetries + 1 times; with the
            // default of 0 there is a single attempt.
            int attempt = 0;
            Exception requestException;

            do
            {
                attempt++;
                try
                {
                    var viewpoint = await GetViewpointAsync(project, issueId, viewpointId, cancellationToken).ConfigureAwait(false);
                    return await GetFileBytesAsync(viewpoint.Image.Url, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                    requestException = ex;
                    // The 2-second delay also runs after the final failed attempt, before the
                    // exception is rethrown. If the token is cancelled during the wait, Task.Delay
                    // throws and that exception propagates instead.
                    await Task.Delay(retryDelay, cancellationToken).ConfigureAwait(false);
                }
            } while (attempt <= noRetries);
            // Rethrows the exception from the last attempt once all attempts have failed.
            throw requestException;
        }

        public async Task<Viewpoint> CreateViewpointAsync(BimTrackProjectId project, int issueId, ViewpointInput input, byte[]? image = null, CancellationToken cancellationToken = default)
        {
            // input is required here, and null throws ArgumentNullException before any request;
            // BuildViewportContent alone would just leave out the JSON part.
            var content = BuildViewportContent(input ?? throw new ArgumentNullException(nameof(input)), image);
            var requestUrl = $"{ProjectUri(project)}/issues/{issueId}/viewpoints";
            using HttpRequestMessage request = new(HttpMethod.Post, requestUrl)
            {
                Content = content
            };
            using HttpResponseMessage response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // Returns the viewpoint as created by the server, so UploadThumbnailAsync can read its
            // Id and image name.
            return DecodeJsonStream<Viewpoint>(stream);
        }

        public async Task UpdateViewpointAsync(BimTrackProjectId project, int issueId, int viewpointId, ViewpointInput input, byte[]? image = null, CancellationToken cancellationToken = default)
        {
            // If no image is provided, just use the viewpoint's existing image.
            if (image == null)
            {
                // This call uses the default of no retries, so a single failed download throws and
                // no PUT is sent.
                image = await GetViewpointImageBytesAsync(project, issueId, viewpointId, cancellationToken).ConfigureAwait(false);
            }

            // input is not null-checked here; a null input produces a multipart body containing
            // only the image.
            HttpContent content = BuildViewportContent(input, image);

            var requestUrl = $"{ProjectUri(project)}/issues/{issueId}/viewpoints/{viewpointId}";
            using HttpRequestMessage request = new(HttpMethod.Put, requestUrl)
            {
                Content = content
            };
            using HttpResponseMessage response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteViewpointAsync(BimTrackProjectId project, int issueId, int viewpointId, CancellationToken cancellationToken = default)
        {
            string requestUrl = $"{ProjectUri(project)}/issues/{issueId}/viewpoints/{viewpointId}";
            using HttpRequestMessage request = new(HttpMethod.Delete, requestUrl);
            using HttpResponseMessage response = await SendAndVerifyResponseAsync(request, cancellationToken).ConfigureAwait(false);
        }        

        /// <summary>
        /// Stores image as the issue's thumbnail by writing it to one viewpoint: the default
        /// viewpoint if present, else the first one, else a newly created perspective viewpoint.
        /// </summary>
        public async Task<Eltador.ViewModels.Collaboration.CollaborationResourceData> UploadThumbnailAsync(BimTrackProjectId project, int issueId, byte[] image, CancellationToken cancellationToken = default)
        {
            var issue = await GetIssueAsync(project, issueId, cancellationToken).ConfigureAwait(false);
            var viewpoint = issue.Viewpoints?.FirstOrDefault(vp => vp.Id == issue.DefaultViewpointId) ?? issue.Viewpoints?.FirstOrDefault();
            if (viewpoint == null)
            {
                // When the issue has no viewpoints, the new viewpoint gets the image and only a
                // perspective view type.
                viewpoint = await CreateViewpointAsync(project, issueId, new ViewpointInput { ViewType = ViewType.Perspectiveviewport }, image, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The update carries over the view type, perspective camera and name. A viewpoint
                // without a perspective camera is sent as orthographic.
                var input = new ViewpointInput
                {
                    ViewType = viewpoint.PerspectiveCamera != null ? ViewType.Perspectiveviewport : ViewType.Orthographicviewport,
                    PerspectiveCamera = viewpoint.PerspectiveCamera,
                    ViewName = viewpoint.ViewName,
                };
                await UpdateViewpointAsync(project, issueId, viewpoint.Id, input, image, cancellationToken).ConfigureAwait(false);
            }

            // The returned name is the viewpoint's image name when known, otherwise its Id as
            // text. For a created viewpoint these come from the server's response, and for an
            // updated one from the issue fetched before the update.
            return new Eltador.ViewModels.Collaboration.CollaborationResourceData(viewpoint.Image?.Name ?? viewpoint.Id.ToString(), image);
        }

        private static HttpContent ToJsonContent(object input)
        {
            // JObject.FromObject needs input that serializes to a JSON object, so arrays or
            // primitives throw here; it uses Json.NET defaults, not the client's _serializer.
            string jsonString = JObject.FromObject(input).ToString();
            return new StringContent(jsonString, Encoding.UTF8, "application/json");
        }

        private static HttpContent BuildViewportContent(ViewpointInput input, byte[]? image)
        {
            // Parts are added without form field names: first the JSON metadata, then the JPEG
            // named image.jpeg. Either part is skipped when its argument is null.
            var content = new MultipartFormDataContent();
            if (input != null)
            {
                content.Add(ToJsonContent(input));
            }
            if (image != null)
            {
                var imageContent = new ByteArrayContent(image);
                imageContent.Headers.ContentType = JpegMediaType;
                imageContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    FileName = "image.jpeg",
                };
                content.Add(imageContent);
            }
            return content;
        }
    }
