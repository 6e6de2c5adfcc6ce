/*
 * Loads a project's issues and lookup data from the server through the API client, turns the
 * transfer objects into the app's issue model, and writes created or edited issues, comments,
 * viewports and archive state back. LoadIssuesAsync has to run first: it fills the id-keyed caches
 * (users, statuses, priorities, types, phases, zones, disciplines, teams, custom attributes) and
 * the project settings that CreateIssue, ApplyProjectDefaults, Validate and SaveIssueAsync read.
 * Loading and saving record per-issue server times in _serverStates, which a later save uses to
 * tell whether someone else changed the issue and which viewports to send. Image resources are
 * looked up by guid: remote URLs go in two dictionaries, locally created data in the resource
 * tracker, and the load methods check local data first. The current user, role and teams all come
 * from one lookup started in the constructor.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Eltador.Cad.Documents;
using Eltador.ViewModels.BimTrack;
using Eltador.ViewModels.BimTrack.DTOs;
using SkiaSharp;
using DTO = Eltador.ViewModels.BimTrack.DTOs;

namespace Eltador.ViewModels.Collaboration.BimTrack;

public class BimTrackIssuesProvider : IBimTrackIssuesProvider {
    private readonly IBimTrackApiClient _apiClient;
    private readonly ILogger _logger;
    /// <summary>
    /// Resolves to the current user, or to CollaborationUser.Unkown when the lookup does not run to
    /// completion, so awaiting it does not rethrow the lookup's failure.
    /// </summary>
    private readonly Task<CollaborationUser> _userTask;
    /// <summary>
    /// Falls back to Reader when the user lookup fails, so a failed lookup gives the
    /// least-privileged role.
    /// </summary>
    private readonly Task<BimTrackUserRole> _userRoleTask;
    /// <summary>
    /// Empty array when the lookup fails or the server sends no teams, so callers can enumerate it
    /// without a null check.
    /// </summary>
    private readonly Task<IReadOnlyCollection<ProjectTeam>> _userTeamsTask;

    /// <summary>
    /// Full-size image URLs keyed by a guid made from the server id; avatars and viewpoint images
    /// both land here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Uri> _resourceDictionary;
    /// <summary>
    /// Preview URLs under the same guids as _resourceDictionary; viewpoint images store their
    /// thumbnail URL here, avatars store the same URL in both.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Uri> _resourcePreviewDictionary;

    /// <summary>
    /// Holds resource data created on this machine; both load methods look here before downloading
    /// anything.
    /// </summary>
    private readonly IssueResourceTracker _localResources;

    private readonly ConcurrentDictionary<int, CollaborationUser> _userCache;
    private readonly ConcurrentDictionary<int, CollaborationIssueState> _statusCache;
    /// <summary>
    /// Per server issue id, the time its data was last read from or written to the server plus a
    /// time for each viewport id; SaveIssueAsync and UpdateViewportsAsync compare against these.
    /// </summary>
    private readonly ConcurrentDictionary<int, ServerState> _serverStates;
    private readonly ConcurrentDictionary<int, BimTrackCustomAttribute> _customAttributeCache;
    private readonly ConcurrentDictionary<int, BimTrackCustomAttributeValue> _customAttributeValueCache;
    private readonly ConcurrentDictionary<int, BimTrackDiscipline> _disciplineCache;
    private readonly ConcurrentDictionary<int, BimTrackIssuePriority> _priorityCache;
    private readonly ConcurrentDictionary<int, BimTrackIssueType> _issueTypeCache;
    private readonly ConcurrentDictionary<int, BimTrackIssuePhase> _issuePhaseCache;
    private readonly ConcurrentDictionary<int, BimTrackIssueZone> _issueZoneCache;
    private readonly ConcurrentDictionary<int, BimTrackTeam> _teamCache;
    /// <summary>
    /// Plain list, cleared and refilled from the project on each load, and extended when a
    /// deserialized issue names a group not yet listed.
    /// </summary>
    private readonly List<string> _issueGroupsCache;
    /// <summary>
    /// Null until LoadIssuesAsync has read the project; CreateIssue, ApplyProjectDefaults, Validate
    /// and SaveIssueAsync throw InvalidOperationException while it is null.
    /// </summary>
    private ProjectSettings _projectSettings;

    /// <inheritdoc />
    public ICadDocument Document { get; }

    /// <inheritdoc />
    public CollaborationIssuesSource Source => CollaborationIssuesSource.BimTrack;
    /// <summary>
    /// Each async method passes its token on to the API client calls it makes.
    /// </summary>
    public bool SupportsCancellation => true;

    /// <inheritdoc />
    public BimTrackProjectId HubAndProjectId { get; }

    /// <inheritdoc />
    public string HubName => GetHubDataAsync().Result.Name;

    /// <inheritdoc />
    public string ProjectName => GetProjectDataAsync().Result.Name;

    /// <inheritdoc />
    public CollaborationUser User => _userTask.Result;

    /// <summary>
    /// Blocks until the constructor's user lookup finishes; LoadIssuesAsync awaits this task before
    /// returning, so reads after a load return at once.
    /// </summary>
    public BimTrackUserRole UserRole => _userRoleTask.Result;
    public IReadOnlyCollection<ProjectTeam> UserTeams => _userTeamsTask.Result;

    public BimTrackIssuesProvider(
        ICadDocument document, IBimTrackApiClient apiClient, BimTrackProjectId hubAndProjectId, ILogger logger) {
        // Validated before any field is assigned, so an invalid id leaves no half-built provider.
        if (!BimTrackProjectId.IsValid(hubAndProjectId)) {
            throw new BimTrackInvalidProjectException("Invalid Bim Track project.", hubAndProjectId);
        }

        Document = document;
        _apiClient = apiClient;
        HubAndProjectId = hubAndProjectId;
        _logger = logger;

        _resourceDictionary = new ConcurrentDictionary<Guid, Uri>();
        _resourcePreviewDictionary = new ConcurrentDictionary<Guid, Uri>();

        _localResources = new IssueResourceTracker();

        _userCache = new ConcurrentDictionary<int, CollaborationUser>();
        _statusCache = new ConcurrentDictionary<int, CollaborationIssueState>();
        _serverStates = new ConcurrentDictionary<int, ServerState>();
        _customAttributeCache = new ConcurrentDictionary<int, BimTrackCustomAttribute>();
        _customAttributeValueCache = new ConcurrentDictionary<int, BimTrackCustomAttributeValue>();
        _disciplineCache = new ConcurrentDictionary<int, BimTrackDiscipline>();
        _priorityCache = new ConcurrentDictionary<int, BimTrackIssuePriority>();
        _issueTypeCache = new ConcurrentDictionary<int, BimTrackIssueType>();
        _issuePhaseCache = new ConcurrentDictionary<int, BimTrackIssuePhase>();
        _issueZoneCache = new ConcurrentDictionary<int, BimTrackIssueZone>();
        _teamCache = new ConcurrentDictionary<int, BimTrackTeam>();
        _issueGroupsCache = [];

        // One request feeds all three continuations below, so the server is asked for the user
        // only once.
        var userTask = GetUserAsync(); // keep result of this task for chaining
        // ConvertAndRecordUser already stores the user in _userCache, so GetOrAdd finds that entry
        // and returns the same instance; for user id 42 the cache holds 42 before GetOrAdd runs.
        _userTask = userTask.ContinueWith(t =>
            t.Status == TaskStatus.RanToCompletion ? _userCache.GetOrAdd(t.Result.User.Id, ConvertAndRecordUser(t.Result.User)) : CollaborationUser.Unkown);
        _userRoleTask = userTask.ContinueWith(t => t.Status == TaskStatus.RanToCompletion ? t.Result.Role : BimTrackUserRole.Reader);
        _userTeamsTask = userTask.ContinueWith<IReadOnlyCollection<ProjectTeam>>(t =>
            t.Status == TaskStatus.RanToCompletion && t.Result.Teams != null ? t.Result.Teams : Array.Empty<ProjectTeam>());
    }

    /// <inheritdoc />
    public Task<BimTrackHub> GetHubDataAsync(CancellationToken cancellationToken = default) =>
        _apiClient.GetHubAsync(HubAndProjectId.HubId, cancellationToken);

    /// <inheritdoc />
    public Task<BimTrackProject> GetProjectDataAsync(CancellationToken cancellationToken = default) =>
        _apiClient.GetProjectAsync(HubAndProjectId, cancellationToken);

    /// <inheritdoc />
    public async Task<BimTrackProjectUser> GetUserAsync(CancellationToken cancellationToken = default) {
        // The project's user list is requested first and awaited later, so it downloads while the
        // current-user request is awaited.
        var allUsers = _apiClient.GetUsersAsync(HubAndProjectId, cancellationToken); // get all users of this project in parallel
        var currentUser = await _apiClient.GetCurrentUserAsync(cancellationToken); // get user info of this user
        try {
            // The current-user record's Id is matched against each project user's email; Single
            // throws when no user or more than one matches, which is logged and rethrown so the
            // constructor's continuations fall back to their defaults.
            return (await allUsers).Single(u => u.User.Email == currentUser.Id);
        }
        catch (Exception e) {
            _logger.LogException(e, $"Unable to locate user '{currentUser.Id}' in project {HubAndProjectId.Id}.");
            throw;
        }
    }

    /// <inheritdoc />
    public ICollaborationIssue CreateIssue(ICollaborationIssue template) {
        // A null settings object means the caches below have not been filled, so a new issue would
        // get no attribute templates.
        if (_projectSettings == null) {
            throw new InvalidOperationException("Project data has not been downloaded yet. Call LoadIssuesAsync.");
        }

        var bimTrackTemplate = template as IBimTrackIssue;
        // A server issue template keeps its own author; any other template, or one without an
        // author, gets the current user, which blocks until the user lookup ends.
        var issue = new BimTrackIssue(template, bimTrackTemplate?.Author ?? User);

        // Add custom attribute templates.
        if (issue.CustomAttributes.Count == 0) {
            // Each new issue gets shallow copies of the project's attribute templates so its
            // selected values do not change the cached templates; a template that already carries
            // attributes keeps them.
            foreach (var caTemplate in _customAttributeCache.Values) {
                if (caTemplate != null) {
                    issue.CustomAttributes.Add(caTemplate.CreateShallowCopy());
                }
            }
        }

        // If the template doesn't include a viewport.
        if (issue.DefaultViewport == null) {
            // Gives null when the issue has no position, and that null is what is passed to
            // AddViewport.
            var viewportTemplate = ConstructViewportTemplate(issue);
            issue.AddViewport(viewportTemplate);
        }

        return issue;
    }

    private BimTrackViewport ConstructViewportTemplate(BimTrackIssue issue) {
        if (issue.Position == null) {
            return null;
        }

        // The issue's position becomes the viewpoint's pinpoint after conversion to the app's
        // point type.
        var viewpoint = new Viewpoint {
            Pinpoint = new Pinpoint {
                Position = BimTrackToEltadorConverter.Vec3ToPoint3D(issue.Position.Value)
            }
        };
        return new BimTrackViewport(viewpoint, issue);
    }

    /// <inheritdoc />
    public void ApplyProjectDefaults(ICollaborationIssue issue) {
        if (_projectSettings == null) {
            throw new InvalidOperationException("Project data has not been downloaded yet. Call LoadIssuesAsync.");
        }

        // The cast throws InvalidCastException for issues of any other class.
        var bimTrackIssue = (BimTrackIssue) issue;
        // Defaults keyed by attribute id for lookup below; ToDictionary throws if the settings
        // list one attribute id twice.
        var defaultCaDictionary = _projectSettings.DefaultProjectCustomAttributes?.ToDictionary(ca => ca.CustomAttributeId);
        if (defaultCaDictionary != null) {
            foreach (var ca in bimTrackIssue.CustomAttributes) {
                // Only predefined attributes with no value yet are filled, and only when the
                // project has a default for that attribute.
                if (ca is BimTrackCustomPredefinedAttribute catPredefined && catPredefined.SelectedValue == null
                                                                          && defaultCaDictionary.TryGetValue(catPredefined.Id, out var caDefault)) {
                    // The indexer throws KeyNotFoundException if the default value id was not
                    // cached when the project's attributes were converted.
                    catPredefined.SelectedValue = _customAttributeValueCache[caDefault.CustomAttributeValueId];
                }
            }
        }
        // Every default below is applied only when the issue's own field is empty, so values the
        // user already chose stay.
        if (bimTrackIssue.Disciplines.Count == 0) {
            if (_projectSettings.DefaultProjectIssueLabelId != null) {
                // The project's default label id is looked up in the discipline cache.
                bimTrackIssue.Disciplines.Add(_disciplineCache[_projectSettings.DefaultProjectIssueLabelId.Value]);
            }
        }
        if (bimTrackIssue.DueDate == null) {
            if (_projectSettings.DefaultDueDateDays != null) {
                // With DefaultDueDateDays of 14, an issue without a due date gets the current UTC
                // time plus 14 days.
                bimTrackIssue.DueDate = DateTimeOffset.UtcNow.AddDays(_projectSettings.DefaultDueDateDays.Value);
            }
        }
        if (bimTrackIssue.Priority == null) {
            if (_projectSettings.DefaultProjectIssuePriorityId != null) {
                bimTrackIssue.Priority = _priorityCache[_projectSettings.DefaultProjectIssuePriorityId.Value];
            }
        }
        if (bimTrackIssue.State == null) {
            if (_projectSettings.DefaultProjectIssueStatusId != null) {
                bimTrackIssue.State = _statusCache[_projectSettings.DefaultProjectIssueStatusId.Value];
            }
        }
        if (bimTrackIssue.Type == null) {
            if (_projectSettings.DefaultProjectIssueTypeId != null) {
                bimTrackIssue.Type = _issueTypeCache[_projectSettings.DefaultProjectIssueTypeId.Value];
            }
        }
        if (bimTrackIssue.Phase == null) {
            if (_projectSettings.DefaultProjectPhaseId != null) {
                bimTrackIssue.Phase = _issuePhaseCache[_projectSettings.DefaultProjectPhaseId.Value];
            }
        }
        if (bimTrackIssue.Zone == null) {
            if (_projectSettings.DefaultProjectZoneId != null) {
                bimTrackIssue.Zone = _issueZoneCache[_projectSettings.DefaultProjectZoneId.Value];
            }
        }
    }

    /// <inheritdoc />
    public async Task<ICollaborationSnapshotData> LoadIssuesAsync(CollaborationIssuesScope issuesScope = CollaborationIssuesScope.Default,
        ICollaborationIssuesSortOption sortOption = null, CancellationToken cancellationToken = default) {
        // The sort parameter is the direction followed by the option; a caller's option replaces
        // the default, and the cast throws for other sort option classes.
        var sortParam = BimTrackSortOption.DefaultSortOption.SortDirection + BimTrackSortOption.DefaultSortOption.Option;
        if (sortOption != null) {
            var bimTrackSortOption = (BimTrackSortOption) sortOption;
            sortParam = bimTrackSortOption.SortDirection + bimTrackSortOption.Option;
        }

        // Project, statuses and first issue page are all requested before any await, so the three
        // downloads overlap.
        var projectTask = _apiClient.GetProjectAsync(HubAndProjectId, cancellationToken);
        var statusValuesTask = _apiClient.GetStatusesAsync(HubAndProjectId, cancellationToken);
        // Taken just before the issues request and stored by RecordStatus as the read time of the
        // first page.
        var requestTime = DateTimeOffset.Now;
        var issuesTask = _apiClient.GetIssuesAsync(HubAndProjectId, sortParam, cancellationToken);

        // Start caching some data in parallel first.
        try {
            var project = await projectTask;

            // The group list is rebuilt from the project before issues are deserialized, and
            // deserialization then adds any missing names.
            _issueGroupsCache.Clear();
            if (project.IssuesGroups != null) {
                foreach (var group in project.IssuesGroups) {
                    _issueGroupsCache.Add(group);
                }
            }

            // ConvertAndRecordTeam reads UserTeams, so the teams task is awaited here rather than
            // letting that property block.
            await _userTeamsTask;
            // Each call clears one cache and refills it through its converter, so ids missing from
            // the new download drop out.
            ProcessResource(project.Users, ConvertAndRecordUser, _userCache);
            ProcessResource(project.Disciplines, ConvertAndRecordDiscipline, _disciplineCache);
            ProcessResource(project.Priorities, ConvertAndRecordPriority, _priorityCache);
            ProcessResource(project.Types, ConvertAndRecordIssueType, _issueTypeCache);
            ProcessResource(project.Phases, ConvertAndRecordIssuePhase, _issuePhaseCache);
            ProcessResource(project.Zones, ConvertAndRecordIssueZone, _issueZoneCache);
            ProcessResource(await statusValuesTask, ConvertAndRecordStatus, _statusCache);
            ProcessResource(project.Teams, ConvertAndRecordTeam, _teamCache);
            // Settings must be set before custom attributes are converted, because
            // ConvertAndRecordCustomAttribute throws without them and reads their mandatory list.
            _projectSettings = project.ProjectSettings;
            ProcessResource(project.ProjectCustomAttributes, ConvertAndRecordCustomAttribute, _customAttributeCache);
        }
        finally {
            // Just incase, still wait for all tasks to complete, even if there was an exception.
            await Task.WhenAll(projectTask, statusValuesTask, issuesTask);
        }

        // Returned filled with the first page only; later pages are appended by continuations
        // after this method has returned.
        var issues = new ObservableCollection<ICollaborationIssue>();
        // Each page chain gets its own linked token source, disposed once its last page is
        // handled.
        RecurseIssues(issuesTask, false, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));

        // Archived issues are only fetched for the All scope, after the active ones, and are
        // flagged IsArchived.
        if (issuesScope == CollaborationIssuesScope.All) {
            var archivedIssuesTask = _apiClient.GetArchivedIssuesAsync(HubAndProjectId, sortParam, cancellationToken);
            await archivedIssuesTask;
            RecurseIssues(archivedIssuesTask, true, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
        }

        // Awaited so that UserRole reads after the load do not block.
        await _userRoleTask;
        return new BimTrackIssuesData(issues, _disciplineCache.Values, _issueGroupsCache,
            _priorityCache.Values, _statusCache.Values, _userCache.Values,
            _issueTypeCache.Values, _issuePhaseCache.Values, _issueZoneCache.Values,
            _teamCache.Values);

        // Handles one page, then chains a request for the next page that calls this method again.
        void RecurseIssues(Task<DataPage<DTO.BimTrackIssue>> task, bool isArchived, CancellationTokenSource cts) {
            // A failed page is logged and ends its chain; issues already added stay in the
            // collection.
            if (task.Exception != null) {
                _logger.LogException(task.Exception);
                return;
            }

            // Server states are recorded before the issues are built, so every loaded issue has an
            // entry for SaveIssueAsync to look up.
            RecordStatus(task.Result.Items! /*non-null value enforced by task continuation*/, requestTime);
            foreach (var bimTrackIssue in task.Result.Items!) {
                issues.Add(new DeserializedBimTrackIssue(bimTrackIssue, this) {
                    IsArchived = isArchived
                });
            }

            if (task.Result.NextPage != null) {
                // requestTime is a captured variable, so the next page's RecordStatus call stores
                // this newer time.
                requestTime = DateTimeOffset.Now;
                // The continuation runs on the synchronization context of the calling thread, so
                // the collection is changed on that thread; FromCurrentSynchronizationContext
                // throws InvalidOperationException when there is none.
                _apiClient.GetNextPageAsync(task.Result, cts.Token)
                    .ContinueWith(t => {
                            RecurseIssues(t, isArchived, cts);
                        }, cts.Token, TaskContinuationOptions.AttachedToParent,
                        TaskScheduler.FromCurrentSynchronizationContext());
            }
            else {
                // Reached only after the last page, which has no next page.
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// A null user gives null and a non-null user gives non-null, which lets callers skip null
    /// checks on authors and assignees.
    /// </summary>
    [return: NotNullIfNotNull(nameof(user))]
    private CollaborationUser ConvertAndRecordUser(BimTrackUser user) {
        if (user == null) {
            return null;
        }

        var userGuid = BimTrackToEltadorConverter.IdToGuid(user.Id);
        // With empty first and last names the result is a single space, which counts as
        // whitespace, so the email is used instead.
        var name = user.FirstName + " " + user.LastName;
        if (string.IsNullOrWhiteSpace(name)) {
            name = user.Email;
        }

        // The avatar URL goes into both dictionaries under the user's guid, so preview and full
        // loads both find it.
        if (user.AvatarUrl != null) {
            _resourceDictionary[userGuid] = user.AvatarUrl;
            _resourcePreviewDictionary[userGuid] = user.AvatarUrl;
        }

        var converted = new CollaborationUser(user.Id, name, user.Email, userGuid);
        // An existing user is updated in place and returned, so issues that already hold that
        // instance see the new data.
        return _userCache.AddOrUpdate(user.Id, converted, (id, existing) => {
            existing.Update(converted);
            return existing;
        });
    }

    private BimTrackCustomAttribute ConvertAndRecordCustomAttribute(ProjectAttributeDetail customAttributeDetail) {
        // Only reachable once LoadIssuesAsync has stored the project settings.
        if (_projectSettings == null) {
            throw new InvalidOperationException("No validation rules for custom attributes downloaded.");
        }

        // An attribute is required when its id is in the project's mandatory list.
        var isRequired = _projectSettings.IssueMandatoryCustomAttributeId.Contains(customAttributeDetail.Id);
        // Only "Predefined" and "Text" attributes are built and cached; any other type gives null
        // and is left out of the cache, so it never reaches issues.
        switch (customAttributeDetail.Type) {
            case "Predefined":
                // Select is lazy: values are converted, and stored in the value cache, only when
                // this sequence is enumerated.
                var customAttributeValues = customAttributeDetail.ProjectCustomAttributeValues
                    .Select(ConvertCustomAttributeValue);

                var predefinedAttribute = new BimTrackCustomPredefinedAttribute(customAttributeDetail.Id, customAttributeDetail.Name,
                    isRequired,
                    customAttributeValues);
                _customAttributeCache[customAttributeDetail.Id] = predefinedAttribute;
                return predefinedAttribute;

            case "Text":
                var textAttribute = new BimTrackCustomTextAttribute(customAttributeDetail.Id, customAttributeDetail.Name, isRequired);
                _customAttributeCache[customAttributeDetail.Id] = textAttribute;
                return textAttribute;

            default:
                return null;
        }
    }

    /// <summary>
    /// Both overloads store into the same value cache by id, so an issue value and a project value
    /// with one id share an entry and the last write wins.
    /// </summary>
    private BimTrackCustomAttributeValue ConvertCustomAttributeValue(IssueAttributeValue customAttributeValue) {
        var color = SKColor.Parse(customAttributeValue.Color);
        var converted = new BimTrackCustomAttributeValue(customAttributeValue.Id, customAttributeValue.Name, color);
        _customAttributeValueCache[customAttributeValue.Id] = converted;
        return converted;
    }
    private BimTrackCustomAttributeValue ConvertCustomAttributeValue(ProjectAttributeValue customAttributeValue) {
        var color = SKColor.Parse(customAttributeValue.Color);
        var converted = new BimTrackCustomAttributeValue(customAttributeValue.Id, customAttributeValue.Name, color);
        _customAttributeValueCache[customAttributeValue.Id] = converted;
        return converted;
    }

    /// <summary>
    /// Like the converters below, it both returns the result and stores it in its cache, which is
    /// what ProcessResource relies on.
    /// </summary>
    private BimTrackDiscipline ConvertAndRecordDiscipline(Discipline disciplineDto) {
        var converted = new BimTrackDiscipline(disciplineDto.Id, disciplineDto.Name);
        _disciplineCache[converted.Id] = converted;
        return converted;
    }

    private BimTrackIssuePriority ConvertAndRecordPriority(Priority priorityDto) {
        var color = SKColor.Parse(priorityDto.Color);
        var converted = new BimTrackIssuePriority(priorityDto.Id, priorityDto.Name, color, priorityDto.Order);
        _priorityCache[converted.Id] = converted;
        return converted;
    }

    private CollaborationIssueState ConvertAndRecordStatus(BimTrackStatus status) {
        var converted = new BimTrackIssueStatus(status.Id, status.Name, SKColor.Parse(status.Color));
        _statusCache[status.Id] = converted;
        return converted;
    }

    /// <summary>
    /// Statuses sort by name with the current culture's rules; string.Compare places a null name
    /// first.
    /// </summary>
    class BimTrackIssueStatus : CollaborationIssueState, IComparable<BimTrackIssueStatus>, IComparable {
        public BimTrackIssueStatus(int id, string name, SKColor color) : base(id, name, color) {
        }

        public int CompareTo(BimTrackIssueStatus other) {
            return string.Compare(Name, other?.Name, StringComparison.CurrentCulture);
        }

        /// <summary>
        /// The non-generic form casts, so comparing with an object of another type throws
        /// InvalidCastException.
        /// </summary>
        int IComparable.CompareTo(object obj) {
            return CompareTo((BimTrackIssueStatus) obj);
        }
    }

    private BimTrackIssueType ConvertAndRecordIssueType(IssueType typeDto) {
        var converted = new BimTrackIssueType(typeDto.Id, typeDto.Name, SKColor.Parse(typeDto.Color));
        _issueTypeCache[converted.Id] = converted;
        return converted;
    }

    private BimTrackIssueZone ConvertAndRecordIssueZone(Zone zoneDto) {
        var converted = new BimTrackIssueZone(zoneDto.Id, zoneDto.Name, SKColor.Parse(zoneDto.Color));
        _issueZoneCache[converted.Id] = converted;
        return converted;
    }

    private BimTrackTeam ConvertAndRecordTeam(ProjectTeam teamDto) {
        // The team is marked as one of the current user's when its id is among UserTeams, which
        // blocks until the user lookup ends.
        var converted = new BimTrackTeam(teamDto.Id, teamDto.Name, UserTeams.Any(t => t.Id == teamDto.Id));
        _teamCache[converted.Id] = converted;
        return converted;
    }

    private BimTrackIssuePhase ConvertAndRecordIssuePhase(Phase phaseDto) {
        var converted = new BimTrackIssuePhase(phaseDto.Id, phaseDto.Name, SKColor.Parse(phaseDto.Color));
        _issuePhaseCache[converted.Id] = converted;
        return converted;
    }

    /// <summary>
    /// Returns the cached user, and only on a miss fetches that single user and converts it.
    /// </summary>
    private async Task<CollaborationUser> LookupUserAsync(int id, CancellationToken cancellationToken = default) {
        if (!_userCache.TryGetValue(id, out var converted)) {
            var user = await _apiClient.GetUserAsync(HubAndProjectId, id, cancellationToken);
            // ConvertAndRecordUser has already stored the user, so this assignment writes the same
            // entry again.
            _userCache[id] = converted = ConvertAndRecordUser(user.User);
        }

        return converted;
    }

    private void RecordStatus(IEnumerable<DTO.BimTrackIssue> bimTrackIssues, DateTimeOffset requestTime) {
        foreach (var bimTrackIssue in bimTrackIssues) {
            // Each issue's entry is replaced by a new state with an empty viewport map, so
            // viewports no longer on the server drop out.
            _serverStates[bimTrackIssue.Id] = new ServerState(bimTrackIssue.Id, requestTime);
        }

        // Issues without viewpoints contribute none instead of throwing.
        foreach (var viewpoint in bimTrackIssues.SelectMany(i => i.Viewpoints ?? Enumerable.Empty<Viewpoint>())) {
            if (viewpoint.Image != null) {
                // The image's guid keys the full URL and the thumbnail URL separately, and each is
                // stored only when present.
                var guid = BimTrackToEltadorConverter.IdToGuid(viewpoint.Image.Id);
                if (viewpoint.Image.Url != null) {
                    _resourceDictionary[guid] = viewpoint.Image.Url;
                }
                if (viewpoint.Image.ThumbnailUrl != null) {
                    _resourcePreviewDictionary[guid] = viewpoint.Image.ThumbnailUrl;
                }
            }

            // The indexer needs the viewpoint's IssueId to be among the issues just recorded and
            // throws KeyNotFoundException otherwise.
            _serverStates[viewpoint.IssueId].ViewportStates[viewpoint.Id] = requestTime;
        }
    }

    /// <summary>
    /// Tracks the server's view of one issue: LastUpdated is compared with the issue's
    /// LastModified, and ViewportStates maps viewport id to the time it was last sent or read.
    /// </summary>
    private class ServerState {
        public int IssueId { get; }
        public DateTimeOffset LastUpdated { get; set; }
        public Dictionary<int, DateTimeOffset> ViewportStates { get; }

        public ServerState(int issueId, DateTimeOffset lastUpdated) {
            IssueId = issueId;
            LastUpdated = lastUpdated;
            ViewportStates = new Dictionary<int, DateTimeOffset>();
        }
    }

    /// <summary>
    /// Only clears the given cache; the converter writes the entries itself and its return value is
    /// ignored, so the cache passed must be the one that converter fills, or it stays empty.
    /// </summary>
    internal static void ProcessResource<TDto, T>(TDto[] values, Func<TDto, T> convertAndRecordFunc, IDictionary<int, T> cache) {
        cache.Clear();
        foreach (var value in values) {
            convertAndRecordFunc(value);
        }
    }

    /// <summary>
    /// Builds an issue from a transfer object, reusing cached lookup values and converting and
    /// caching any the loaded project did not list.
    /// </summary>
    private class DeserializedBimTrackIssue : BimTrackIssue {
        public DeserializedBimTrackIssue(DTO.BimTrackIssue dto, BimTrackIssuesProvider provider)
            : base(dto.Number, BimTrackToEltadorConverter.IdToGuid(dto.Id), provider.ConvertAndRecordUser(dto.Author),
                dto.CreationDate, new CollaborationIssueCommentCollection(() => LoadCommentsAsync(provider, dto.Id))) {
            OriginalDto = dto;
            Title = dto.Title;
            Description = dto.Description;
            DueDate = dto.DueDate;
            // A missing restriction flag counts as unrestricted.
            IsRestricted = dto.IsRestricted ?? false;

            // Unlike the fields below, a missing status is set to Unknown instead of being left
            // null.
            if (dto.Status != null) {
                if (!provider._statusCache.TryGetValue(dto.Status.Id, out var state)) {
                    state = provider.ConvertAndRecordStatus(dto.Status);
                }
                State = state;
            }
            else {
                State = CollaborationIssueState.Unknown;
            }

            if (dto.Priority != null) {
                if (!provider._priorityCache.TryGetValue(dto.Priority.Id, out var priority)) {
                    priority = provider.ConvertAndRecordPriority(dto.Priority);
                }
                Priority = priority;
            }

            if (dto.Type != null) {
                if (!provider._issueTypeCache.TryGetValue(dto.Type.Id, out var type)) {
                    type = provider.ConvertAndRecordIssueType(dto.Type);
                }
                Type = type;
            }

            if (dto.ProjectPhase != null) {
                if (!provider._issuePhaseCache.TryGetValue(dto.ProjectPhase.Id, out var phase)) {
                    phase = provider.ConvertAndRecordIssuePhase(dto.ProjectPhase);
                }
                Phase = phase;
            }

            if (dto.ProjectZone != null) {
                if (!provider._issueZoneCache.TryGetValue(dto.ProjectZone.Id, out var zone)) {
                    zone = provider.ConvertAndRecordIssueZone(dto.ProjectZone);
                }
                Zone = zone;
            }

            // A null assignee stays null because of the converter's null passthrough.
            AssignedTo = provider.ConvertAndRecordUser(dto.AssignedTo);

            if (dto.Group != null) {
                // Non-empty group names not yet listed are added so the group list returned by
                // LoadIssuesAsync includes them.
                if (!string.IsNullOrEmpty(dto.Group) && !provider._issueGroupsCache.Contains(dto.Group)) {
                    provider._issueGroupsCache.Add(dto.Group);
                }

                Group = dto.Group;
            }

            // The issue receives every project attribute template, with values filled from the
            // object where it names them.
            foreach (var customAttribute in provider.GenerateIssueCustomAttributes(dto.CustomAttributes)) {
                CustomAttributes.Add(customAttribute);
            }

            // Disciplines are new instances built from the object, not the cached ones.
            foreach (var discipline in dto.Disciplines) {
                Disciplines.Add(new BimTrackDiscipline(discipline.Id, discipline.Name));
            }

            // The notify list, confidentiality teams, disciplines and viewpoints are enumerated
            // without null checks, so the object must carry all four.
            foreach (var toNotify in dto.NotifyList.UsersToNotify) {
                var user = provider.ConvertAndRecordUser(toNotify);
                UsersToNotify.Add(user);
            }

            foreach (var team in dto.Confidentiality.Teams) {
                // Each team converted here replaces the cached team with a new instance.
                var bimTrackTeam = provider.ConvertAndRecordTeam(team.Team);
                Confidentiality.Add(bimTrackTeam);
            }

            foreach (var viewportDto in dto.Viewpoints) {
                ViewportsWriteable.Add(BimTrackToEltadorConverter.ConvertToBimTrackViewport(viewportDto, this));
            }

            // The default viewport is the one whose id matches the object's default viewpoint id;
            // SingleOrDefault throws if two viewports share that id.
            DefaultViewport = Viewports.SingleOrDefault(vp => vp.Id == dto.DefaultViewpointId);
            if (DefaultViewport == null) {
                AddViewport(null);
            }

            // SaveIssueAsync compares this with the recorded server time to detect edits made by
            // someone else.
            LastModified = dto.LastModificationDate;
        }

        /// <summary>
        /// Any failure yields an empty array instead of an exception; authors are identified by
        /// email and comment ids become guids.
        /// </summary>
        private static async Task<CollaborationIssueComment[]> LoadCommentsAsync(BimTrackIssuesProvider provider, int issueId) {
            try {
                var btComments = await provider._apiClient.GetIssueCommentsAsync(provider.HubAndProjectId, issueId);
                return btComments.Select(btc =>
                    new CollaborationIssueComment(BimTrackToEltadorConverter.IdToGuid(btc.Id), btc.Author.Email,
                        btc.CreationDate, btc.Comment)).ToArray();
            }
            catch {
                return [];
            }
        }
    }

    /// <inheritdoc />
    protected IEnumerable<BimTrackCustomAttribute> GenerateIssueCustomAttributes(IEnumerable<ProjectAttribute> projectAttributes) {
        // Fresh shallow copies of every cached template, keyed by id, so setting values never
        // changes the cache.
        var projectAttributeTemplates = _customAttributeCache.Values.Where(ca => ca != null)
            .Cast<BimTrackCustomAttribute>()
            .ToDictionary(ca => ca.Id, ca => ca.CreateShallowCopy());

        // Attributes with ids the project does not list are ignored; templates the object does not
        // mention are returned with their template values.
        foreach (var projectAttribute in projectAttributes ?? Enumerable.Empty<ProjectAttribute>()) {
            if (projectAttributeTemplates.TryGetValue(projectAttribute.Id, out var caTemplate)) {
                if (caTemplate is BimTrackCustomPredefinedAttribute catPredefined) {
                    // No values or a null list clears the selection; more than one value makes
                    // SingleOrDefault throw InvalidOperationException.
                    var value = projectAttribute.PredefinedValues?.SingleOrDefault();
                    if (value != null) {
                        // Unknown values are converted and cached on first sight.
                        if (!_customAttributeValueCache.TryGetValue(value.Id, out var converted)) {
                            converted = ConvertCustomAttributeValue(value);
                        }
                        catPredefined.SelectedValue = converted;
                    }
                    else {
                        catPredefined.SelectedValue = null;
                    }
                }
                else if (caTemplate is BimTrackCustomTextAttribute catText) {
                    catText.TextValue = projectAttribute.TextValue;
                }
            }
        }
        return projectAttributeTemplates.Values;
    }

    /// <inheritdoc />
    public CollaborationPropertyValidationResult Validate(BimTrackIssue issue, string propertyName) {
        if (_projectSettings == null) {
            throw new InvalidOperationException("No validation rules downloaded.");
        }

        // Each property is paired with whether the project requires it and whether the issue has
        // it; Title is required for every project, and unknown property names give null.
        return propertyName switch {
            nameof(IBimTrackIssue.Title) => MakeValidationResult(true, !string.IsNullOrWhiteSpace(issue.Title)),
            nameof(IBimTrackIssue.AssignedTo) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesAssignedTo,
                issue.AssignedTo != null),
            nameof(IBimTrackIssue.Priority) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesPriority,
                issue.Priority != null),
            nameof(IBimTrackIssue.State) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesStatus, issue.State != null),
            nameof(IBimTrackIssue.Type) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesType, issue.Type != null),
            nameof(IBimTrackIssue.Disciplines) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesLabel,
                issue.Disciplines.Count > 0),
            nameof(IBimTrackIssue.Phase) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesPhase, issue.Phase != null),
            nameof(IBimTrackIssue.Zone) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesZone, issue.Zone != null),
            nameof(IBimTrackIssue.Group) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesIssueGroup,
                !string.IsNullOrWhiteSpace(issue.Group)),
            nameof(IBimTrackIssue.DueDate) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesDueDate,
                issue.DueDate != null),
            nameof(IBimTrackIssue.UsersToNotify) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesNotify,
                issue.UsersToNotify.Count > 0),
            nameof(IBimTrackIssue.Confidentiality) => MakeValidationResult(_projectSettings.IssueMandatoryAttributesTeam,
                issue.Confidentiality.Count > 0),
            _ => null
        };
    }

    /// <exception cref="InvalidOperationException">Issue to validate is not a BimTrack issue.</exception>
    CollaborationPropertyValidationResult ICollaborationIssueValidator.Validate(ICollaborationIssue issue, string propertyName) =>
        Validate((BimTrackIssue) issue, propertyName);

    /// <inheritdoc />
    public Guid CreateResource(CollaborationResourceData data) => _localResources.CreateResource(data);

    /// <inheritdoc />
    public async Task<CollaborationResourceData> LoadPreviewResourceAsync(Guid guid, CancellationToken cancellationToken = default) {
        // Local data wins, so images not yet uploaded load without a download.
        if (_localResources.TryGetValue(guid, out var data)) {
            return data;
        }

        if (_resourcePreviewDictionary.TryGetValue(guid, out var uri)) {
            // Remote previews are named by their guid and carry their bytes in the third argument,
            // whereas full resources put them in the second.
            var name = guid.ToString();
            var bytes = await _apiClient.GetFileBytesAsync(uri, cancellationToken);
            return new CollaborationResourceData(name, null, bytes);
        }

        // A guid found in neither place gives default(CollaborationResourceData).
        return default;
    }

    /// <inheritdoc />
    public async Task<CollaborationResourceData> LoadResourceAsync(Guid guid, CancellationToken cancellationToken = default) {
        // Might be a local resource.
        if (_localResources.TryGetValue(guid, out var data)) {
            return data;
        }

        // Otherwise try to download a remote one.
        if (_resourceDictionary.TryGetValue(guid, out var uri)) {
            var name = guid.ToString();
            var bytes = await _apiClient.GetFileBytesAsync(uri, cancellationToken);
            return new CollaborationResourceData(name, bytes, null);
        }

        return default;
    }

    /// <exception cref="InvalidOperationException">No validation rules downloaded.</exception>
    public async Task<ICollaborationIssue> SaveIssueAsync(CollaborationIssueSaveArgs args, CancellationToken cancellationToken = default) {
        if (_projectSettings == null) {
            throw new InvalidOperationException("No validation rules downloaded.");
        }

        if (args.Issue is not BimTrackIssue issue) {
            throw new InvalidOperationException("Wrong type of issue.");
        }

        // Any failing validation result stops the save before any request is sent.
        if (issue.GetAllErrors().Any(r => !r.IsValid)) {
            throw new ArgumentException("Issue is not valid.", nameof(args));
        }

        if (issue.IsNewIssue()) {
            // Readers may edit but not create issues.
            if (UserRole == BimTrackUserRole.Reader) {
                throw new UnauthorizedAccessException();
            }

            // Create new issue.
            var createResponse = await _apiClient.CreateIssueAsync(HubAndProjectId, issue.ToIssueSummary(), cancellationToken);

            // The author is the current user's cached instance; the indexer throws
            // KeyNotFoundException if that user was not in the project's user list at load.
            var userId = (await _userTask).Id;
            // The server copy starts with a default creation date and an empty comment collection.
            var serverIssue = new BimTrackIssue(createResponse.Number, BimTrackToEltadorConverter.IdToGuid(createResponse.Id),
                _userCache[userId], default, new CollaborationIssueCommentCollection()) {
                LastModified = createResponse.ModificationDate,
                IsArchived = false
            };
            // Assigned to the current user before the edited issue is merged into this copy below.
            serverIssue.AssignedTo = await _userTask;

            foreach (var customAttribute in issue.CustomAttributes)
            {
                serverIssue.CustomAttributes.Add(customAttribute);
            }
            foreach (var discipline in issue.Disciplines)
            {
                serverIssue.Disciplines.Add(discipline);
            }
            foreach (var user in issue.UsersToNotify)
            {
                serverIssue.UsersToNotify.Add(user);
            }
            foreach (var team in issue.Confidentiality)
            {
                serverIssue.Confidentiality.Add(team);
            }
            foreach (var viewport in issue.Viewports)
            {
                // Each viewport is copied into a new viewport on the server copy rather than
                // moved.
                serverIssue.AddViewport().CopyFrom(viewport);
            }

            // The new state has no viewport entries, so UpdateViewportsAsync treats every
            // non-empty viewport as new and creates it on the server.
            _serverStates[createResponse.Id] = new ServerState(createResponse.Id, createResponse.ModificationDate);
            await UpdateViewportsAsync(serverIssue, cancellationToken);

            serverIssue.Merge(issue);
            // The comment is posted under the id from the create response.
            await PostCommentAsync(serverIssue, serverIssue.BimTrackId, args.Comment,
                cancellationToken);
            return serverIssue;
        }

        // The state comes from the load or from an earlier save; the indexer throws
        // KeyNotFoundException for an issue never recorded.
        var serverState = _serverStates[issue.BimTrackId];
        CollaborationIssueComment? comment = null;
        if (serverState.LastUpdated != issue.LastModified) {
            // Someone else edited the issue, so get newest info and merge changes.
            var updatedDto = await _apiClient.GetIssueAsync(HubAndProjectId, issue.BimTrackId, cancellationToken);

            // Update local record of the issue on the server.
            serverState.LastUpdated = updatedDto.LastModificationDate;
            // RecordStatus replaces the dictionary entry with a new state; the local serverState
            // keeps the old object, whose LastUpdated was set just above and is read at the end.
            RecordStatus(new[] {updatedDto}, serverState.LastUpdated);

            var updatedIssue = new DeserializedBimTrackIssue(updatedDto, this);
            updatedIssue.Merge(issue, BimTrackIssue.MergeBehaviour.OverrideWithTargetChanges);
            // Posting here sets comment, so the post below is skipped and the text is sent once.
            comment = await PostCommentAsync(updatedIssue, serverState.IssueId, args.Comment, cancellationToken);
            issue = updatedIssue;
        }

        // Update issue (but can't update creation date)
        var previousIssue = (BimTrackIssue) args.PreviousIssue;
        // The update summary is built with the previous creation date, then the issue's own date
        // is put back.
        var creationDateBuffer = issue.CreationDate;
        issue.CreationDate = previousIssue.CreationDate;
        await _apiClient.UpdateIssueAsync(HubAndProjectId, issue.BimTrackId, issue.ToIssueSummaryUpdate(), cancellationToken);
        issue.CreationDate = creationDateBuffer;
        if (comment == null) {
            comment = await PostCommentAsync(issue, serverState.IssueId, args.Comment, cancellationToken);
        }

        // Viewports are sent after the issue update, using the server state now in the dictionary.
        await UpdateViewportsAsync(issue, cancellationToken);

        // Nothing else changed server-side, so only merge with the client side BimTrackIssue object with server data.
        if (previousIssue.PreviewImage != issue.PreviewImage) {
            issue.PreviewImage = await _apiClient.UploadThumbnailAsync(HubAndProjectId, issue.BimTrackId, issue.PreviewImage.Data,
                cancellationToken);
        }
        
        // Store new last modified time.
        issue.LastModified = serverState.LastUpdated;
        return issue;
    }

    /// <summary>
    /// Posts a non-blank comment to the issue on the server and appends the server's copy to the
    /// issue's comments; a blank comment is not posted and gives null.
    /// </summary>
    private async Task<CollaborationIssueComment?> PostCommentAsync(BimTrackIssue issue, int issueId, string text, CancellationToken cancellationToken) {
        if (string.IsNullOrWhiteSpace(text)) {
            return null;
        }

        // The comment text is trimmed before sending.
        var dto = await _apiClient.CreateIssueCommentAsync(HubAndProjectId, issueId, new IssueCommentInput { Comment = text.Trim() }, cancellationToken);
        // When the response has no author, the issue's author email is used.
        var comment = new CollaborationIssueComment(BimTrackToEltadorConverter.IdToGuid(dto.Id), dto.Author?.Email ?? issue.Author.Email, dto.CreationDate, dto.Comment);
        await issue.Comments.AppendAsync(comment);
        return comment;
    }

    private async Task UpdateViewportsAsync(BimTrackIssue issue, CancellationToken cancellationToken) {
        // Viewports are matched by id against the ids recorded for this issue on the server.
        var serverState = _serverStates[issue.BimTrackId];
        var serverViewports = serverState.ViewportStates;
        // ToDictionary throws if two viewports on the issue share an id.
        var issueViewports = issue.Viewports.ToDictionary(vp => vp.Id);

        [SuppressMessage("ReSharper", "AccessToModifiedClosure")]
        async Task<BimTrackViewport> NewViewportOnServerAsync(BimTrackViewport viewport, CollaborationResourceData resource) {
            // A viewport is always sent as a new viewpoint with its image bytes; the bytes are
            // null when no resource was found.
            var createdViewpointDto =
                await _apiClient.CreateViewpointAsync(HubAndProjectId, serverState.IssueId, viewport.ToSummary(), resource.Data, cancellationToken);
            return BimTrackToEltadorConverter.ConvertToBimTrackViewport(createdViewpointDto, issue);
        }

        // Puts the server's copy at the original's index, keeps the default-viewport choice,
        // removes the original and records the new id with its modification time so it counts as
        // unchanged next time.
        void MergeUpdatedViewportIntoIssue(BimTrackViewport originalViewport, BimTrackViewport updatedViewport) {
            var isDefaultViewport = issue.DefaultViewport == originalViewport;
            var index = issue.Viewports.ToList().IndexOf(originalViewport);
            updatedViewport = issue.InsertViewport(index, updatedViewport);
            if (isDefaultViewport) {
                issue.DefaultViewport = updatedViewport;
            }
            issue.RemoveViewport(originalViewport);
            serverViewports[updatedViewport.Id] = updatedViewport.LastModified;
        }

        // Viewports gone from the issue are only dropped from the record; no request is sent for
        // them.
        foreach (var id in serverViewports.Keys.Except(issueViewports.Keys).ToArray()) {
            serverViewports.Remove(id);
        }

        // ToArray is needed because the loop adds to serverViewports, which the lazy Except would
        // still be reading.
        foreach (var viewport in issueViewports.Keys.Except(serverViewports.Keys).Select(id => issueViewports[id]).ToArray()) {
            if (viewport.CheckIfEmpty()) {
                continue;
            }

            // A viewport with no local image gives default resource data here.
            _localResources.TryGetValue(viewport.Image, out var resource);
            var updatedViewport = await NewViewportOnServerAsync(viewport, resource);
            MergeUpdatedViewportIntoIssue(viewport, updatedViewport);
        }

        // Only viewports modified after their recorded time and with a non-null summary are sent
        // again.
        foreach (var viewport in serverViewports.Keys.Intersect(issueViewports.Keys).Select(id => issueViewports[id]).ToList()) {
            if (viewport.LastModified <= serverViewports[viewport.Id] || viewport.ToSummary() == null) {
                continue;
            }

            // Viewport has updates and needs to have them saved.
            _localResources.TryGetValue(viewport.Image, out var resource);

            // Without local image data, the image already on the server is downloaded so the
            // recreated viewpoint keeps it.
            if (resource.Data == null) {
                var bytes = await _apiClient.GetViewpointImageBytesAsync(HubAndProjectId, serverState.IssueId, viewport.Id, cancellationToken);
                resource = new CollaborationResourceData(resource.Name, bytes, null);
            }

            var updatedViewport = await NewViewportOnServerAsync(viewport, resource);
            MergeUpdatedViewportIntoIssue(viewport, updatedViewport);
            // The new id was recorded by the merge; the old one has to go so it is not compared
            // again.
            serverViewports.Remove(viewport.Id); // Because the viewport was replaced in the provider, the old viewport id is now invalid.
        }
    }

    /// <inheritdoc />
    public bool CanDeleteIssue(ICollaborationIssue issue) => false;

    /// <inheritdoc />
    public Task<bool> DeleteIssueAsync(IBimTrackIssue issue, CancellationToken cancellationToken = default) {
        // The checks run in order, and a call that passes all three still ends in
        // NotSupportedException.
        if (UserRole != BimTrackUserRole.Admin) {
            throw new UnauthorizedAccessException();
        }
        if (issue.IsNewIssue()) {
            throw new InvalidOperationException("Issue does not yet exist on the server.");
        }
        if (!issue.IsArchived) {
            throw new InvalidOperationException("Only archived issues can be deleted.");
        }
        throw new NotSupportedException();
    }

    /// <inheritdoc />
    Task<bool> ICollaborationIssuesProvider.DeleteIssueAsync(ICollaborationIssue issue, CancellationToken cancellationToken) =>
        DeleteIssueAsync((IBimTrackIssue) issue, cancellationToken);

    /// <inheritdoc />
    public bool CanArchiveIssue(IArchivableCollaborationIssue issue) =>
        !issue.IsArchived && !issue.IsNewIssue() && UserRole == BimTrackUserRole.Admin;

    /// <inheritdoc />
    public async Task<IArchivableCollaborationIssue> ArchiveIssueAsync(IArchivableCollaborationIssue issue,
        CancellationToken cancellationToken = default) {
        // Same conditions as CanArchiveIssue, but each failure throws its own exception.
        if (UserRole != BimTrackUserRole.Admin) {
            throw new UnauthorizedAccessException();
        }
        if (issue.IsNewIssue()) {
            throw new InvalidOperationException("Issue does not yet exist on the server.");
        }
        if (issue.IsArchived) {
            throw new InvalidOperationException("Issue is already archived.");
        }

        var bimTrackIssue = (BimTrackIssue) issue;
        await _apiClient.ArchiveIssueAsync(HubAndProjectId, bimTrackIssue.BimTrackId, cancellationToken);
        // The archived issue is a copy; the instance passed in keeps IsArchived false.
        var archivedIssue = new BimTrackIssue(bimTrackIssue) {
            IsArchived = true
        };
        archivedIssue.Touch();
        return archivedIssue;
    }

    public bool CanRestoreIssue(IArchivableCollaborationIssue issue) =>
        issue.IsArchived && !issue.IsNewIssue() && UserRole == BimTrackUserRole.Admin;

    public async Task<IArchivableCollaborationIssue> RestoreIssueAsync(IArchivableCollaborationIssue issue,
        CollaborationIssueState? restoreState,
        CancellationToken cancellationToken = default) {
        if (UserRole != BimTrackUserRole.Admin) {
            throw new UnauthorizedAccessException();
        }
        if (issue.IsNewIssue()) {
            throw new InvalidOperationException("Issue does not yet exist on the server.");
        }
        if (!issue.IsArchived) {
            throw new InvalidOperationException("Issue is not archived.");
        }

        // Without an explicit state the issue's current state is restored, and its Id is what the
        // server receives.
        restoreState ??= issue.State;
        var bimTrackIssue = (BimTrackIssue) issue;
        await _apiClient.RestoreIssueAsync(HubAndProjectId, bimTrackIssue.BimTrackId, restoreState.Id, cancellationToken);
        var restoredIssue = new BimTrackIssue(bimTrackIssue) {
            IsArchived = false,
            State = restoreState
        };
        restoredIssue.Touch();
        return restoredIssue;
    }

    /// <inheritdoc />
    public void ClearIssueResources(ICollaborationIssue issue) => _localResources.ClearIssueResources(issue);

    /// <inheritdoc />
    Task ICollaborationIssuesProvider.CreateResetPointAsync() => throw new NotSupportedException();

    /// <inheritdoc />
    Task<bool> ICollaborationIssuesProvider.RestoreDataFromResetPointAsync() => throw new NotSupportedException();

    /// <inheritdoc />
    Task<bool> ICollaborationIssuesProvider.TryClearAllIssuesAsync() => throw new NotSupportedException();

    /// <summary>
    /// Three outcomes: null when the property is optional, whatever its value; RequiredEmpty when
    /// required and unset; RequiredValid when required and set.
    /// </summary>
    internal static CollaborationPropertyValidationResult MakeValidationResult(bool isRequired, bool isSet) {
        if (!isRequired) {
            return null;
        }

        if (!isSet) {
            return CollaborationPropertyValidationResult.RequiredEmpty;
        }

        return CollaborationPropertyValidationResult.RequiredValid;
    }

    /// <summary>
    /// The accessors discard handlers, so subscribing has no effect and the event is never raised.
    /// </summary>
    event EventHandler<EventArgs> ICollaborationIssuesProvider.IssueReloadSuggested { add { } remove { } }
}
