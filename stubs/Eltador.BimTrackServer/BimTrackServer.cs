// Replacement for the BIM Track servers (REST API v3, BCF API current-user, sign-in token endpoint and image files): a small local HTTP server on 127.0.0.1 that keeps hubs, projects, users, statuses, issues, comments and viewpoints in memory.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eltador.BimTrackServer;

/// <summary>The role of a project member, as the API sends it (0 Reader, 1 Editor, 2 Admin).</summary>
public enum BimTrackServerRole
{
    Reader = 0,
    Editor = 1,
    Admin = 2,
}

/// <summary>
/// Serves, under one address: <c>v3/...</c> (the REST API), <c>bcf/2.1/current-user</c>,
/// <c>connect/token</c> and <c>Account/Login</c> (sign-in) and <c>files/{id}[/thumbnail]</c> (images, no auth).
/// Every API call needs a bearer token that <c>connect/token</c> issued; tokens are issued for
/// the account set by <see cref="SignInAs"/>. Readers cannot create issues; archiving and restoring are for Admins.
/// </summary>
public sealed class BimTrackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly Dictionary<int, JObject> _users = new();
    private readonly Dictionary<string, JObject> _hubs = new();
    private readonly Dictionary<(string Hub, int Project), ProjectState> _projects = new();
    private readonly Dictionary<string, (string Email, DateTime ExpiresAt)> _tokens = new();
    private readonly Dictionary<int, (byte[] Bytes, string ContentType)> _files = new();
    private readonly List<string> _requests = new();
    private readonly CancellationTokenSource _stop = new();
    private int _nextId = 1000;
    private string? _signInEmail;

    private sealed class ProjectState
    {
        public required JObject Project;
        public readonly List<JObject> Statuses = new();
        public readonly Dictionary<int, (BimTrackServerRole Role, JArray Teams)> Members = new();
        public readonly List<JObject> Issues = new();
        public readonly Dictionary<int, List<JObject>> Comments = new();
        public int NextNumber = 1;
    }

    public BimTrackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The base address of every endpoint of this server.</summary>
    public Uri Address { get; }

    /// <summary>Lifetime of the tokens issued from now on (a negative value issues tokens that have already expired).</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>The requests received so far: "METHOD path?query Authorization-header".</summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_lock) return _requests.ToList(); }
    }

    /// <summary>Hub ids whose project list answers 500 with this message.</summary>
    public Dictionary<string, string> FailingHubs { get; } = new();

    public int AddUser(string firstName, string lastName, string email)
    {
        lock (_lock)
        {
            var id = _nextId++;
            _users[id] = new JObject { ["Id"] = id, ["FirstName"] = firstName, ["LastName"] = lastName, ["Email"] = email };
            return id;
        }
    }

    /// <summary>Tokens issued from now on belong to the user with this e-mail address.</summary>
    public void SignInAs(string email)
    {
        lock (_lock) _signInEmail = email;
    }

    public string AddHub(string name)
    {
        lock (_lock)
        {
            var id = "hub-" + _nextId++;
            _hubs[id] = new JObject { ["Id"] = id, ["Name"] = name, ["CreationDate"] = Now() };
            return id;
        }
    }

    /// <summary>A project with the statuses New and Done (New is the default), one priority, one type and no custom attributes.</summary>
    public int AddProject(string hubId, string name)
    {
        lock (_lock)
        {
            var id = _nextId++;
            var project = new JObject
            {
                ["Id"] = id,
                ["Name"] = name,
                ["CreationDate"] = Now(),
                ["IssuesGroups"] = new JArray(),
                ["Disciplines"] = new JArray(),
                ["Priorities"] = new JArray(new JObject { ["Id"] = _nextId++, ["Name"] = "Normal", ["Color"] = "#3080F0", ["Order"] = 1 }),
                ["Users"] = new JArray(),
                ["Types"] = new JArray(new JObject { ["Id"] = _nextId++, ["Name"] = "Clash", ["Color"] = "#F03030" }),
                ["Phases"] = new JArray(),
                ["Zones"] = new JArray(),
                ["Teams"] = new JArray(),
                ["ProjectCustomAttributes"] = new JArray(),
                ["ProjectSettings"] = new JObject { ["IssueMandatoryCustomAttributeId"] = new JArray() },
            };
            var state = new ProjectState { Project = project };
            _projects[(hubId, id)] = state;
            var open = AddStatusLocked(state, "New", "#DBD657");
            AddStatusLocked(state, "Done", "#57DB6E");
            project["ProjectSettings"]!["DefaultProjectIssueStatusId"] = open;
            return id;
        }
    }

    public void AddMember(string hubId, int projectId, int userId, BimTrackServerRole role)
    {
        lock (_lock)
        {
            var state = _projects[(hubId, projectId)];
            state.Members[userId] = (role, new JArray());
            ((JArray)state.Project["Users"]!).Add(_users[userId].DeepClone());
        }
    }

    /// <summary>Adds an issue authored by the user, in the project's default status; returns its server id.</summary>
    public int AddIssue(string hubId, int projectId, string title, int authorId, bool archived = false)
    {
        lock (_lock)
        {
            var state = _projects[(hubId, projectId)];
            var issue = NewIssueLocked(state, new JObject { ["Title"] = title }, _users[authorId]);
            issue["Archived"] = archived;
            return (int)issue["Id"]!;
        }
    }

    /// <summary>A copy of the stored issue (archived or not), or null.</summary>
    public JObject? GetIssue(string hubId, int projectId, int issueId)
    {
        lock (_lock)
            return (JObject?)_projects[(hubId, projectId)].Issues.FirstOrDefault(i => (int)i["Id"]! == issueId)?.DeepClone();
    }

    /// <summary>Copies of the stored comments of an issue.</summary>
    public IReadOnlyList<JObject> GetComments(string hubId, int projectId, int issueId)
    {
        lock (_lock)
            return _projects[(hubId, projectId)].Comments.TryGetValue(issueId, out var list) ? list.Select(c => (JObject)c.DeepClone()).ToList() : [];
    }

    private int AddStatusLocked(ProjectState state, string name, string color)
    {
        var id = _nextId++;
        state.Statuses.Add(new JObject { ["Id"] = id, ["Name"] = name, ["Color"] = color });
        return id;
    }

    private JObject NewIssueLocked(ProjectState state, JObject input, JObject author)
    {
        var id = _nextId++;
        var issue = new JObject
        {
            ["Id"] = id,
            ["ProjectId"] = state.Project["Id"],
            ["Number"] = state.NextNumber++,
            ["Author"] = author.DeepClone(),
            ["CreationDate"] = Now(),
            ["Disciplines"] = new JArray(),
            ["NotifyList"] = new JObject { ["TeamsToNotify"] = new JArray(), ["UsersToNotify"] = new JArray() },
            ["Confidentiality"] = new JObject { ["Teams"] = new JArray() },
            ["Viewpoints"] = new JArray(),
            ["Archived"] = false,
        };
        var defaultStatus = (int?)state.Project["ProjectSettings"]?["DefaultProjectIssueStatusId"];
        issue["Status"] = state.Statuses.FirstOrDefault(s => (int)s["Id"]! == defaultStatus)?.DeepClone();
        ApplyInputLocked(state, issue, input, author);
        state.Issues.Add(issue);
        state.Comments[id] = new List<JObject>();
        return issue;
    }

    /// <summary>Writes the fields of an IssueSummaryInput / IssueSummaryUpdateInput into the issue.</summary>
    private void ApplyInputLocked(ProjectState state, JObject issue, JObject input, JObject author)
    {
        foreach (var name in new[] { "Title", "Description", "Group", "DueDate", "IsRestricted" })
        {
            if (input[name] != null)
            {
                issue[name] = input[name]!.DeepClone();
            }
        }

        JToken? Find(string listName, JToken? id)
            => id == null ? null : state.Project[listName]?.FirstOrDefault(x => (int)x["Id"]! == (int)id)?.DeepClone();

        if (input["StatusId"] != null) issue["Status"] = state.Statuses.FirstOrDefault(s => (int)s["Id"]! == (int)input["StatusId"]!)?.DeepClone();
        if (input["PriorityId"] != null) issue["Priority"] = Find("Priorities", input["PriorityId"]);
        if (input["TypeId"] != null) issue["Type"] = Find("Types", input["TypeId"]);
        if (input["ProjectPhaseId"] != null) issue["ProjectPhase"] = Find("Phases", input["ProjectPhaseId"]);
        if (input["ProjectZoneId"] != null) issue["ProjectZone"] = Find("Zones", input["ProjectZoneId"]);
        if (input["AssignedToUserId"] != null && _users.TryGetValue((int)input["AssignedToUserId"]!, out var assigned)) issue["AssignedTo"] = assigned.DeepClone();
        if (input["Disciplines"] is JArray disciplines) issue["Disciplines"] = new JArray(disciplines.Select(d => Find("Disciplines", d)).Where(d => d != null));
        if (input["DefaultViewpointId"] != null) issue["DefaultViewpointId"] = input["DefaultViewpointId"]!.DeepClone();
        if (input["ViewpointToDeleteId"] is JArray toDelete)
        {
            var ids = toDelete.Select(t => (int)t).ToHashSet();
            issue["Viewpoints"] = new JArray(((JArray)issue["Viewpoints"]!).Where(v => !ids.Contains((int)v["Id"]!)));
        }

        issue["LastModificationAuthor"] = author.DeepClone();
        issue["LastModificationDate"] = Now();
    }

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body).ConfigureAwait(false);
            var reply = Handle(context.Request, body.ToArray());
            response.StatusCode = reply.Status;
            foreach (var (name, value) in reply.Headers)
            {
                response.Headers[name] = value;
            }

            response.ContentType = reply.ContentType;
            response.ContentLength64 = reply.Body.Length;
            await response.OutputStream.WriteAsync(reply.Body).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(new JObject { ["Message"] = e.Message }.ToString());
                response.StatusCode = 500;
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The client has gone away.
            }
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    private sealed record Reply(int Status, byte[] Body, string ContentType, List<(string, string)> Headers)
    {
        public static Reply Json(JToken token, int status = 200) => new(status, Encoding.UTF8.GetBytes(token.ToString(Formatting.None)), "application/json", new());

        public static Reply Error(int status, string message) => Json(new JObject { ["Message"] = message }, status);
    }

    private Reply Handle(HttpListenerRequest request, byte[] body)
    {
        var path = request.Url!.AbsolutePath.Trim('/');
        var segments = path.Split('/');
        var method = request.HttpMethod;
        lock (_lock)
        {
            _requests.Add($"{method} /{path}{request.Url.Query} {request.Headers["Authorization"]}");
        }

        if (method == "POST" && path == "connect/token")
        {
            return IssueToken(body);
        }

        if (method == "GET" && path == "Account/Login")
        {
            // This stub answers the sign-in address with a fixed HTML page that has no form and
            // takes no input, while a real sign-in page asks the user for credentials. Sign-in
            // here happens only through SignInAs.
            return new Reply(200, Encoding.UTF8.GetBytes("<html><body>BIM Track sign-in</body></html>"), "text/html", new());
        }

        if (method == "GET" && segments.Length >= 2 && segments[0] == "files" && int.TryParse(segments[1], out var fileId))
        {
            lock (_lock)
                return _files.TryGetValue(fileId, out var file)
                    ? new Reply(200, file.Bytes, file.ContentType, new())
                    : Reply.Error(404, "No such file.");
        }

        var user = Authenticate(request.Headers["Authorization"]);
        if (user == null)
        {
            return Reply.Error(401, "Authorization has been denied for this request.");
        }

        lock (_lock)
        {
            if (method == "GET" && path == "bcf/2.1/current-user")
            {
                return Reply.Json(new JObject { ["Id"] = user["Email"], ["Name"] = ((string?)user["FirstName"] + " " + (string?)user["LastName"]).Trim() });
            }

            if (segments.Length < 2 || segments[0] != "v3" || segments[1] != "hubs")
            {
                return Reply.Error(404, "No such resource.");
            }

            if (segments.Length == 2 && method == "GET")
            {
                return Reply.Json(new JArray(_hubs.Values.Where(h => IsMemberOfHub((string)h["Id"]!, (int)user["Id"]!)).Select(h => h.DeepClone())));
            }

            var hubId = segments[2];
            if (!_hubs.TryGetValue(hubId, out var hub))
            {
                return Reply.Error(404, "Hub not found.");
            }

            if (segments.Length == 3)
            {
                return Reply.Json(hub);
            }

            if (segments[3] != "projects")
            {
                return Reply.Error(404, "No such resource.");
            }

            if (segments.Length == 4)
            {
                if (FailingHubs.TryGetValue(hubId, out var failure))
                {
                    return Reply.Error(500, failure);
                }

                return Reply.Json(new JArray(_projects.Where(p => p.Key.Hub == hubId && p.Value.Members.ContainsKey((int)user["Id"]!))
                    .Select(p => p.Value.Project.DeepClone())));
            }

            if (!int.TryParse(segments[4], out var projectId) || !_projects.TryGetValue((hubId, projectId), out var state))
            {
                return Reply.Error(404, "Project not found.");
            }

            if (!state.Members.TryGetValue((int)user["Id"]!, out var membership))
            {
                return Reply.Error(403, "You are not a member of this project.");
            }

            return HandleProject(request, body, method, segments.Skip(5).ToArray(), state, user, membership.Role);
        }
    }

    private Reply HandleProject(HttpListenerRequest request, byte[] body, string method, string[] rest, ProjectState state, JObject user, BimTrackServerRole role)
    {
        if (rest.Length == 0)
        {
            return Reply.Json(state.Project);
        }

        switch (rest[0])
        {
            case "status" when rest.Length == 1:
                return Reply.Json(new JArray(state.Statuses.Select(s => s.DeepClone())));
            case "users" when rest.Length == 1:
                return Reply.Json(new JArray(state.Members.Select(m => ProjectUser(m.Key, m.Value))));
            case "users" when rest.Length == 2 && int.TryParse(rest[1], out var userId):
                return state.Members.TryGetValue(userId, out var member) ? Reply.Json(ProjectUser(userId, member)) : Reply.Error(404, "User not found.");
            case "issues" or "archivedissues":
                return HandleIssues(request, body, method, rest, state, user, role, archived: rest[0] == "archivedissues");
            default:
                return Reply.Error(404, "No such resource.");
        }
    }

    private JObject ProjectUser(int userId, (BimTrackServerRole Role, JArray Teams) member) => new()
    {
        ["User"] = _users[userId].DeepClone(),
        ["Role"] = (int)member.Role,
        ["Teams"] = member.Teams.DeepClone(),
        ["DefaultFilterTemplateId"] = null,
    };

    private Reply HandleIssues(HttpListenerRequest request, byte[] body, string method, string[] rest, ProjectState state, JObject user, BimTrackServerRole role, bool archived)
    {
        if (rest.Length == 1)
        {
            if (method == "GET")
            {
                return IssuePage(request, state, archived);
            }

            if (method == "POST" && !archived)
            {
                if (role == BimTrackServerRole.Reader)
                {
                    return Reply.Error(403, "Readers cannot create issues.");
                }

                var input = JObject.Parse(Encoding.UTF8.GetString(body));
                if (string.IsNullOrWhiteSpace((string?)input["Title"]))
                {
                    return Reply.Error(400, "The Title field is required.");
                }

                var created = NewIssueLocked(state, input, user);
                return Reply.Json(new JObject { ["Id"] = created["Id"], ["Number"] = created["Number"], ["ModificationDate"] = created["LastModificationDate"] });
            }

            return Reply.Error(405, "Method not allowed.");
        }

        if (!int.TryParse(rest[1], out var issueId))
        {
            return Reply.Error(404, "Issue not found.");
        }

        var issue = state.Issues.FirstOrDefault(i => (int)i["Id"]! == issueId);
        if (issue == null || (archived && !(bool)issue["Archived"]!))
        {
            return Reply.Error(404, "Issue not found.");
        }

        if (rest.Length == 2)
        {
            switch (method)
            {
                case "GET":
                    return Reply.Json(Strip(issue));
                case "PUT" when !archived:
                    if (role == BimTrackServerRole.Reader)
                    {
                        return Reply.Error(403, "Readers cannot edit issues.");
                    }

                    ApplyInputLocked(state, issue, JObject.Parse(Encoding.UTF8.GetString(body)), user);
                    return Reply.Json(Strip(issue));
                case "PATCH":
                    if (role != BimTrackServerRole.Admin)
                    {
                        return Reply.Error(403, "Only administrators can archive or restore issues.");
                    }

                    var patch = JObject.Parse(Encoding.UTF8.GetString(body));
                    if (patch["Archived"] == null || (archived && patch["StatusId"] == null))
                    {
                        return Reply.Error(400, archived ? "Archived and StatusId are required." : "Archived is required.");
                    }

                    issue["Archived"] = (bool)patch["Archived"]!;
                    if (patch["StatusId"] != null)
                    {
                        issue["Status"] = state.Statuses.FirstOrDefault(s => (int)s["Id"]! == (int)patch["StatusId"]!)?.DeepClone();
                    }

                    issue["LastModificationDate"] = Now();
                    return Reply.Json(Strip(issue));
                default:
                    return Reply.Error(405, "Method not allowed.");
            }
        }

        if (rest[2] == "comments" && rest.Length == 3)
        {
            var comments = state.Comments[issueId];
            if (method == "GET")
            {
                return Reply.Json(new JArray(comments.Select(c => c.DeepClone())));
            }

            if (method == "POST")
            {
                var input = JObject.Parse(Encoding.UTF8.GetString(body));
                var comment = new JObject
                {
                    ["Id"] = _nextId++,
                    ["Author"] = user.DeepClone(),
                    ["CreationDate"] = Now(),
                    ["Comment"] = input["Comment"],
                    ["UniqueId"] = Guid.NewGuid().ToString(),
                };
                comments.Add(comment);
                return Reply.Json(comment);
            }
        }

        if (rest[2] == "viewpoints")
        {
            return HandleViewpoints(request, body, method, rest, issue, role);
        }

        return Reply.Error(404, "No such resource.");
    }

    private Reply HandleViewpoints(HttpListenerRequest request, byte[] body, string method, string[] rest, JObject issue, BimTrackServerRole role)
    {
        var viewpoints = (JArray)issue["Viewpoints"]!;
        if (method != "GET" && role == BimTrackServerRole.Reader)
        {
            return Reply.Error(403, "Readers cannot edit issues.");
        }

        if (rest.Length == 3)
        {
            if (method == "GET")
            {
                return Reply.Json(viewpoints);
            }

            if (method == "POST")
            {
                var viewpoint = ReadViewpoint(request, body, (int)issue["Id"]!, _nextId++);
                if (viewpoint == null)
                {
                    return Reply.Error(400, "The viewpoint part is missing.");
                }

                viewpoints.Add(viewpoint);
                issue["DefaultViewpointId"] ??= viewpoint["Id"];
                issue["LastModificationDate"] = Now();
                return Reply.Json(viewpoint);
            }

            return Reply.Error(405, "Method not allowed.");
        }

        if (!int.TryParse(rest[3], out var viewpointId) || viewpoints.FirstOrDefault(v => (int)v["Id"]! == viewpointId) is not JObject existing)
        {
            return Reply.Error(404, "Viewpoint not found.");
        }

        switch (method)
        {
            case "GET":
                return Reply.Json(existing);
            case "PUT":
                var replaced = ReadViewpoint(request, body, (int)issue["Id"]!, viewpointId);
                if (replaced == null)
                {
                    return Reply.Error(400, "The viewpoint part is missing.");
                }

                existing.Replace(replaced);
                issue["LastModificationDate"] = Now();
                return Reply.Json(replaced);
            case "DELETE":
                existing.Remove();
                issue["LastModificationDate"] = Now();
                return new Reply(204, [], "application/json", new());
            default:
                return Reply.Error(405, "Method not allowed.");
        }
    }

    /// <summary>Reads the multipart body: an unnamed JSON part (ViewpointInput) and an optional image file part.</summary>
    private JObject? ReadViewpoint(HttpListenerRequest request, byte[] body, int issueId, int viewpointId)
    {
        JObject? input = null;
        JObject? image = null;
        foreach (var (headers, content) in MultipartReader.Read(request.ContentType ?? string.Empty, body))
        {
            headers.TryGetValue("content-type", out var contentType);
            headers.TryGetValue("content-disposition", out var disposition);
            if (contentType != null && contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                input = JObject.Parse(Encoding.UTF8.GetString(content));
            }
            else if (disposition != null && disposition.Contains("filename", StringComparison.OrdinalIgnoreCase))
            {
                var fileId = _nextId++;
                _files[fileId] = (content, contentType ?? "application/octet-stream");
                var url = new Uri(Address, "files/" + fileId).ToString();
                image = new JObject
                {
                    ["Id"] = fileId,
                    ["Name"] = "image.jpeg",
                    ["Size"] = content.Length,
                    ["Date"] = Now(),
                    ["Url"] = url,
                    ["ThumbnailUrl"] = url,
                };
            }
        }

        if (input == null)
        {
            return null;
        }

        var viewpoint = new JObject
        {
            ["Id"] = viewpointId,
            ["IssueId"] = issueId,
            ["ViewType"] = input["ViewType"],
            ["ViewName"] = input["ViewName"],
            ["PerspectiveCamera"] = input["PerspectiveCamera"],
            ["OrthogonalCamera"] = input["OrthogonalCamera"],
            ["Image"] = image,
        };
        if (input["ManualLocation"] is JObject location)
        {
            viewpoint["Pinpoint"] = new JObject { ["Position"] = location.DeepClone() };
        }

        return viewpoint;
    }

    /// <summary>One page of issues; the x-pagination header carries TotalCount and NextLink.</summary>
    private Reply IssuePage(HttpListenerRequest request, ProjectState state, bool archived)
    {
        var query = request.QueryString;
        var start = int.TryParse(query["startRecord"], out var s) ? Math.Max(1, s) : 1;
        var count = int.TryParse(query["returnCount"], out var c) ? Math.Clamp(c, 1, 100) : 20;
        // A '+' sent unescaped arrives as a space.
        var sort = (query["sort"] ?? "+Number").Replace(' ', '+');
        var descending = sort.StartsWith('-');
        var field = sort.TrimStart('+', '-');
        Func<JObject, object?> key = field switch
        {
            "Title" => i => (string?)i["Title"],
            "Status" => i => (string?)i["Status"]?["Name"],
            _ => i => (int)i["Number"]!,
        };
        var all = state.Issues.Where(i => (bool)i["Archived"]! == archived);
        var sorted = (descending ? all.OrderByDescending(key) : all.OrderBy(key)).ToList();
        var page = sorted.Skip(start - 1).Take(count).Select(Strip).ToList();
        string? nextLink = null;
        if (start - 1 + count < sorted.Count)
        {
            var builder = new UriBuilder(request.Url!);
            var parameters = System.Web.HttpUtility.ParseQueryString(builder.Query);
            parameters["startRecord"] = (start + count).ToString(CultureInfo.InvariantCulture);
            builder.Query = parameters.ToString();
            nextLink = builder.Uri.ToString();
        }

        var reply = Reply.Json(new JArray(page));
        reply.Headers.Add(("x-pagination", new JObject { ["TotalCount"] = sorted.Count, ["NextLink"] = nextLink }.ToString(Formatting.None)));
        return reply;
    }

    private static JObject Strip(JObject issue)
    {
        var copy = (JObject)issue.DeepClone();
        copy.Remove("Archived");
        return copy;
    }

    private Reply IssueToken(byte[] body)
    {
        // In this stub the token endpoint checks only for a non-empty client_id. It never reads
        // grant_type, an authorization code or a client secret, and it issues the token to the
        // account set by SignInAs. An OAuth 2.0 token endpoint, whose request and response shape
        // this one copies, validates the grant and its credentials before issuing a token.
        var form = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
        if (string.IsNullOrEmpty(form["client_id"]))
        {
            return Reply.Json(new JObject { ["error"] = "invalid_client" }, 400);
        }

        lock (_lock)
        {
            if (_signInEmail == null || !_users.Values.Any(u => (string?)u["Email"] == _signInEmail))
            {
                return Reply.Json(new JObject { ["error"] = "access_denied" }, 400);
            }

            var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            _tokens[token] = (_signInEmail, DateTime.UtcNow + TokenLifetime);
            return Reply.Json(new JObject
            {
                ["access_token"] = token,
                ["token_type"] = "Bearer",
                ["expires_in"] = (long)TokenLifetime.TotalSeconds,
                ["scope"] = form["scope"],
            });
        }
    }

    private JObject? Authenticate(string? authorization)
    {
        if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }

        lock (_lock)
        {
            if (!_tokens.TryGetValue(authorization["Bearer ".Length..], out var token) || token.ExpiresAt < DateTime.UtcNow)
            {
                return null;
            }

            return _users.Values.FirstOrDefault(u => (string?)u["Email"] == token.Email);
        }
    }

    private bool IsMemberOfHub(string hubId, int userId)
        => _projects.Any(p => p.Key.Hub == hubId && p.Value.Members.ContainsKey(userId));

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            _listener.Stop();
            _listener.Close();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}

/// <summary>Splits a multipart/form-data body into its parts (headers by lower-case name, content bytes).</summary>
internal static class MultipartReader
{
    public static IEnumerable<(Dictionary<string, string> Headers, byte[] Content)> Read(string contentType, byte[] body)
    {
        var marker = "boundary=";
        var index = contentType.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            yield break;
        }

        var boundary = contentType[(index + marker.Length)..].Split(';')[0].Trim().Trim('"');
        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        var position = IndexOf(body, delimiter, 0);
        while (position >= 0)
        {
            var start = position + delimiter.Length;
            if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-')
            {
                yield break;
            }

            start += 2; // CRLF after the delimiter
            var next = IndexOf(body, delimiter, start);
            if (next < 0)
            {
                yield break;
            }

            var headerEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), start);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in Encoding.ASCII.GetString(body, start, headerEnd - start).Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
                }
            }

            var contentStart = headerEnd + 4;
            var contentEnd = next - 2; // CRLF before the next delimiter
            yield return (headers, body[contentStart..contentEnd]);
            position = next;
        }
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        var span = haystack.AsSpan(from);
        var found = span.IndexOf(needle);
        return found < 0 ? -1 : found + from;
    }
}
