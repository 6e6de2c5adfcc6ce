/*
 * Holds the editable state of one BimTrack issue on top of the common collaboration issue, as
 * bindable properties plus lists of disciplines, users to notify, confidentiality teams, custom
 * attributes and viewports. Viewports can only be changed through AddViewport, InsertViewport and
 * RemoveViewport, which keep DefaultViewport pointing at a member of the list or at null. Copying
 * from another issue runs the base copy, then reflects over writeable properties, then rebuilds
 * each list. Any change to the watched lists calls Touch and, for the three plain lists,
 * OnErrorsChanged. CreateSummary turns the state into the input objects for create and update
 * requests, using OriginalDto for teams to notify.
 */
using Eltador.Collections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Eltador.ViewModels.BimTrack;
using Eltador.ViewModels.BimTrack.DTOs;
using DTO = Eltador.ViewModels.BimTrack.DTOs;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    /// <summary>
    /// A concrete ICollaborationIssue implementation that is to be used for issues of BimTrack
    /// type. On top of the common issue capabilities, this class also exposes BimTrack specific
    /// text attributes, a number of additional attributes as dedicated classes, as well as a
    /// collection of Viewport objects.
    /// </summary>
    public partial class BimTrackIssue : CollaborationIssue, IBimTrackIssue, IArchivableCollaborationIssue
    {
        private string                   _group;
        private BimTrackIssuePriority    _priority;
        private BimTrackIssueType        _type;
        private BimTrackIssuePhase       _phase;
        private BimTrackIssueZone        _zone;
        private CollaborationUser        _assignedTo;
        private DateTimeOffset?          _dueDate;
        private bool                     _isRestricted;
        private BimTrackViewport         _defaultViewport;
        /// <summary>
        /// Carried over from a source BimTrackIssue in CopyFromInternal. CreateSummary reads it
        /// only for the teams to notify, which the issue does not hold itself.
        /// </summary>
        protected DTO.BimTrackIssue OriginalDto { get; set; }

        /// <summary>
        /// The result of GuidToId is cast to int. ExternalGuid is Guid.Empty for issues made by the
        /// first constructor.
        /// </summary>
        public int BimTrackId { get { return (int)BimTrackToEltadorConverter.GuidToId(ExternalGuid); } }
        public CollaborationUser Author { get; }
        /// <summary>
        /// An empty string is stored as null, so "" and null count as the same group.
        /// </summary>
        public string Group { get { return _group; } set { if (value == string.Empty) value = null; SetProperty(ref _group, value); } }
        public BimTrackIssuePriority Priority { get { return _priority; } set { SetProperty(ref _priority, value); } }
        public BimTrackIssueType Type { get { return _type; } set { SetProperty(ref _type, value); } }
        public BimTrackIssuePhase Phase { get { return _phase; } set { SetProperty(ref _phase, value); } }
        public BimTrackIssueZone Zone { get { return _zone; } set { SetProperty(ref _zone, value); } }
        public CollaborationUser AssignedTo { get { return _assignedTo; } set { SetProperty(ref _assignedTo, value); } }
        public DateTimeOffset? DueDate { get { return _dueDate; } set { SetProperty(ref _dueDate, value); } }
        public bool IsRestricted { get { return _isRestricted; } set { SetProperty(ref _isRestricted, value); } }
        public bool IsArchived { get; set; }
        public IReadOnlyObservableCollection<BimTrackViewport> Viewports { get; }
        /// <summary>
        /// Hides the base member. It must be null or an item of Viewports; null falls back to the
        /// first viewport, and stays null only when Viewports is empty.
        /// </summary>
        public new BimTrackViewport DefaultViewport
        {
            get { return _defaultViewport; }
            set
            {
                if (value != null  && !Viewports.Contains(value))
                    throw new ArgumentException("Value was not found in Viewports collection.");
                if (value == null)
                    value = Viewports.FirstOrDefault();
                SetProperty(ref _defaultViewport, value);
            }
        }

        /// <summary>
        /// The setter casts, so an IViewport of another type throws InvalidCastException, while
        /// null passes the cast and falls back to the first viewport.
        /// </summary>
        IViewport ICollaborationIssue.DefaultViewport
        {
            get { return DefaultViewport; }
            set { DefaultViewport = (BimTrackViewport)value; }
        }
        /// <summary>
        /// Reports the later of the issue's own time and the newest viewport time. For example, an
        /// issue at 10:00 with viewports at 09:00 and 11:00 reports 11:00. With no viewports,
        /// default(DateTimeOffset) is the minimum, so the issue's own value wins.
        /// </summary>
        DateTimeOffset ICollaborationIssue.LastModified
        {
            get
            {
                DateTimeOffset vpLastModified = Viewports.Any() ? Viewports.Max(vp => vp.LastModified) : default(DateTimeOffset);
                return vpLastModified > LastModified ? vpLastModified : LastModified;
            }
        }


        /// <summary>
        /// All custom attributes as text values which are not intermediately predefined, but can be edited by the user instead,
        /// except for the additional attributes defined separately.
        /// </summary>
        public BimTrackCustomAttributeCollection CustomAttributes { get; } = new BimTrackCustomAttributeCollection();
        public ObservableCollection<BimTrackDiscipline> Disciplines { get; } = new ObservableCollection<BimTrackDiscipline>();
        public ObservableCollection<CollaborationUser> UsersToNotify { get; } = new ObservableCollection<CollaborationUser>();
        public ObservableCollection<BimTrackTeam> Confidentiality { get; } = new ObservableCollection<BimTrackTeam>();
        /// <summary>
        /// Backing list for the read-only Viewports wrapper; only this class and subclasses can add
        /// or remove items.
        /// </summary>
        protected readonly ObservableCollection<BimTrackViewport> ViewportsWriteable = new ObservableCollection<BimTrackViewport>();

        /// <summary>
        /// Creates a BimTrack issue from scratch, or using a template.
        /// </summary>
        /// <param name="id">The object ID</param>
        /// <param name="author">The author of the issue</param>
        /// <param name="creationDate">Creation time of the issue</param>
        /// <param name="lastModificationDate">Time of last modification of the issue</param>
        /// <param name="template">An ICollaborationIssue to use as a template to copy from. Optionally. If null, no template is used.</param>
        public BimTrackIssue(int id, CollaborationUser author, DateTimeOffset creationDate, DateTimeOffset lastModificationDate, ICollaborationIssue template)
            : base(id, Guid.Empty, author.Email, creationDate, template)
        {
            // The author must not be null, since author.Email is read in the base call.
            Author = author;
            // The wrapper must exist before CopyFromInternal runs, because the DefaultViewport
            // setter reads Viewports.
            Viewports = new Eltador.Collections.ReadOnlyObservableCollection<BimTrackViewport>(ViewportsWriteable);
            SubscribeToCollectionEvents();
            if (template != null)
            {
                CopyFromInternal(template);
            }
            // Overwrites the LastModified that CopyFromInternal took from the template, so the
            // passed date wins.
            LastModified = lastModificationDate;
        }

        /// <summary>
        /// Copies the template together with its own author.
        /// </summary>
        public BimTrackIssue(IBimTrackIssue template)
            : this(template, template.Author)
        { }

        /// <summary>
        /// Creates a BimTrack issue using another issue as a template (shallow-copy).
        /// </summary>
        /// <param name="template">The template to be copied from.</param>
        /// <param name="author">The author of the issue</param>
        public BimTrackIssue(ICollaborationIssue template, CollaborationUser author)
            : base(template)
        {
            Author = author ?? throw new ArgumentNullException("author");
            Viewports = new Eltador.Collections.ReadOnlyObservableCollection<BimTrackViewport>(ViewportsWriteable);
            SubscribeToCollectionEvents();
            CopyFromInternal(template);
        }

        /// <summary>
        /// Creates a BimTrack issue with specific information. Is used to copy all information in this class'
        /// copy constructor.
        /// </summary>
        /// <param name="id">The object ID</param>
        /// <param name="externalGuid">A global external identifier.</param>
        /// <param name="author">The author of the issue</param>
        /// <param name="creationDate">Creation time of the issue</param>
        /// <param name="comments">The Comments of the issue</param>
        protected internal BimTrackIssue(int id, Guid externalGuid, CollaborationUser author, DateTimeOffset creationDate, CollaborationIssueCommentCollection comments)
            : base(id, externalGuid, author?.Email, creationDate, comments)
        {
            // The base call uses author?.Email, so a null author gets here and throws
            // ArgumentNullException.
            Author = author ?? throw new ArgumentNullException("author");
            Viewports = new Eltador.Collections.ReadOnlyObservableCollection<BimTrackViewport>(ViewportsWriteable);
            SubscribeToCollectionEvents();
        }

        /// <summary>
        /// CustomAttributes reports changes to its items' properties; the other three lists report
        /// adds, removes and clears. Viewports is not subscribed here.
        /// </summary>
        private void SubscribeToCollectionEvents()
        {
            CustomAttributes.CollectionItemPropertyChanged += OnCollectionItemPropertyChanged;
            Disciplines.CollectionChanged += OnCollectionChanged;
            UsersToNotify.CollectionChanged += OnCollectionChanged;
            Confidentiality.CollectionChanged += OnCollectionChanged;
        }

        private void OnCollectionItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Touch();
        }

        /// <summary>
        /// The Copy* methods clear a list and add items one at a time, so copying a list of n items
        /// calls this handler n + 1 times.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Touch();
            if (sender == Disciplines)
                OnErrorsChanged(nameof(Disciplines));
            else if (sender == UsersToNotify)
                OnErrorsChanged(nameof(UsersToNotify));
            else if (sender == Confidentiality)
                OnErrorsChanged(nameof(Confidentiality));
        }

        /// <summary>
        /// A source that is not an IBimTrackIssue only gets the base part copied.
        /// </summary>
        public override void CopyFrom(ICollaborationIssue other)
        {
            base.CopyFrom(other);
            CopyFromInternal(other);
        }


        /// <summary>
        /// Does nothing unless the source is an IBimTrackIssue. Plain properties are set first. The
        /// lists come next, and viewports come last so DefaultViewport can be matched against the
        /// new copies.
        /// </summary>
        private void CopyFromInternal(ICollaborationIssue other)
        {
            IBimTrackIssue otherAsIBimTrackIssue = other as IBimTrackIssue;
            if (otherAsIBimTrackIssue != null)
            {
                foreach (PropertyInfo writeableProperty in WriteableProperties)
                {
                    // Values are assigned as they are, so objects such as Priority, Zone or
                    // AssignedTo are shared with the source, not cloned.
                    writeableProperty.SetValue(this, writeableProperty.GetValue(otherAsIBimTrackIssue));
                }
                CopyCustomAttributes(otherAsIBimTrackIssue);
                CopyDisciplines(otherAsIBimTrackIssue);
                CopyUsersToNotify(otherAsIBimTrackIssue);
                CopyConfidentiality(otherAsIBimTrackIssue);
                DefaultViewport = null; // CopyViewports() will insert the original default first, decision will be made there
                ViewportsWriteable.Clear();
                CopyViewports(otherAsIBimTrackIssue);
                // A source that implements IBimTrackIssue but is not a BimTrackIssue sets
                // OriginalDto to null.
                OriginalDto = (otherAsIBimTrackIssue as BimTrackIssue)?.OriginalDto;
                LastModified = other.LastModified;
            }
        }

        /// <summary>
        /// Each attribute is replaced by its CreateShallowCopy result, not by the source's own
        /// object. The discipline, user and team lists below share the source's items.
        /// </summary>
        protected void CopyCustomAttributes(IBimTrackIssue other)
        {
            CustomAttributes.Clear();
            foreach (BimTrackCustomAttribute otherAttribute in other.CustomAttributes)
            {
                CustomAttributes.Add(otherAttribute.CreateShallowCopy());
            }
        }

        protected void CopyDisciplines(IBimTrackIssue other)
        {
            Disciplines.Clear();
            foreach (BimTrackDiscipline otherItem in other.Disciplines)
            {
                Disciplines.Add(otherItem);
            }
        }

        protected void CopyUsersToNotify(IBimTrackIssue other)
        {
            UsersToNotify.Clear();
            foreach (CollaborationUser otherItem in other.UsersToNotify)
            {
                UsersToNotify.Add(otherItem);
            }
        }

        protected void CopyConfidentiality(IBimTrackIssue other)
        {
            Confidentiality.Clear();
            foreach (var otherItem in other.Confidentiality)
            {
                Confidentiality.Add(otherItem);
            }
        }

        /// <summary>
        /// Each viewport is rebuilt with this issue as owner. The copy made from the source's
        /// default viewport becomes the new default.
        /// </summary>
        protected void CopyViewports(IBimTrackIssue other)
        {
            foreach (BimTrackViewport otherViewport in other.Viewports)
            {
                var newViewport = new BimTrackViewport(this, otherViewport);
                ViewportsWriteable.Add(newViewport);
                if (other.DefaultViewport == otherViewport)
                    DefaultViewport = newViewport;
            }
        }


        /// <summary>
        /// Appends a fresh viewport when template is null, otherwise the template or a copy of it
        /// (see GetViewportFromTemplate). When the list grows from empty to one item, that item
        /// becomes the default.
        /// </summary>
        public BimTrackViewport AddViewport(BimTrackViewport template = null)
        {
            var result = GetViewportFromTemplate(template);
            ViewportsWriteable.Add(result);
            UpdateDefaultViewport();
            return result;
        }


        /// <summary>
        /// ObservableCollection.Insert throws ArgumentOutOfRangeException unless 0 &lt;= index
        /// &lt;= Count.
        /// </summary>
        public BimTrackViewport InsertViewport(int index, BimTrackViewport template = null)
        {
            var result = GetViewportFromTemplate(template);
            ViewportsWriteable.Insert(index, result);
            UpdateDefaultViewport();
            return result;
        }

        private BimTrackViewport GetViewportFromTemplate(BimTrackViewport template = null)
        {
            if (template == null)
                return new BimTrackViewport(0, this);
            // A template owned by another instance with the same Id, such as a copy of this issue,
            // is copied. One owned by an issue with a different Id throws, and one already owned
            // by this issue is returned as it is.
            if (template.Owner.Id != Id)
                throw new ArgumentException("Viewports cannot be moved between issues with different IDs. Create a new one and call CopyFrom instead.");
            return template.Owner != this ? new BimTrackViewport(this, template) : template;
        }

        /// <summary>
        /// Only acts when there is exactly one viewport; with more, the current default is kept.
        /// </summary>
        private void UpdateDefaultViewport()
        {
            if (ViewportsWriteable.Count == 1)
                DefaultViewport = ViewportsWriteable[0];
        }
        /// <summary>
        /// Returns false and changes nothing if the viewport is not in the list. Removing the
        /// default moves it to the new first viewport, or to null when the list is empty.
        /// </summary>
        public bool RemoveViewport(BimTrackViewport viewport)
        {
            if (ViewportsWriteable.Remove(viewport))
            {
                if (DefaultViewport == viewport)
                    DefaultViewport = ViewportsWriteable.FirstOrDefault();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unset Priority, Type, AssignedTo, Zone and Phase are sent as Id 0, and DueDate is
        /// converted to UTC. Teams to notify come from OriginalDto; without it, or when its
        /// NotifyList is null, an empty array is sent.
        /// </summary>
        private T CreateSummary<T>() where T : IssueSummaryInput, new()
        {
            var origDto = OriginalDto ?? new DTO.BimTrackIssue();
            return new T
            {
                Title = Title,
                Description = Description,
                PriorityId = Priority?.Id ?? 0,
                StatusId = State.Id,
                TypeId = Type?.Id ?? 0,
                AssignedToUserId = AssignedTo?.Id ?? 0,
                CustomAttributes = CustomAttributes.Select(ToProjectAttributeInput).ToArray(),
                DueDate = DueDate?.UtcDateTime,
                Disciplines = Disciplines.Select(d => d.Id).ToArray(),
                ProjectZoneId = Zone?.Id ?? 0,
                ProjectPhaseId = Phase?.Id ?? 0,
                Group = Group,
                IsRestricted = IsRestricted,
                NotifyList = new NotifyListInput()
                {
                    TeamsToNotify = origDto.NotifyList?.TeamsToNotify.Select(n => n.Team.Id).ToArray() ?? new int[0],
                    UsersToNotify = UsersToNotify.Select(n => n.Id).ToArray()
                },
                Confidentiality = new ConfidentialityInput()
                {
                    TeamIds = Confidentiality.Select(t => t.Id).ToArray()
                }
            };
        }

        /// <summary>
        /// A predefined attribute with a selection sends that value's Id in an array, and a text
        /// attribute sends its text. A predefined attribute with no selection sends only its
        /// attribute Id.
        /// </summary>
        private ProjectAttributeInput ToProjectAttributeInput(BimTrackCustomAttribute customAttribute)
        {
            ProjectAttributeInput result = new ProjectAttributeInput()
            {
                ProjectAttributeId = customAttribute.Id
            };
            if (customAttribute is BimTrackCustomPredefinedAttribute predefinedAttribute && predefinedAttribute.SelectedValue != null)
            {
                result.ProjectAttributeValueIds = new int[] { predefinedAttribute.SelectedValue.Id };
            }
            else if (customAttribute is BimTrackCustomTextAttribute textAttribute)
            {
                result.Value = textAttribute.TextValue;
            }
            return result;
        }

        public IssueSummaryInput ToIssueSummary()
        {
            return CreateSummary<IssueSummaryInput>();
        }

        /// <summary>
        /// Adds an empty delete list and the default viewport's Id, or 0 when there is no default.
        /// </summary>
        public IssueSummaryUpdateInput ToIssueSummaryUpdate()
        {
            IssueSummaryUpdateInput result = CreateSummary<IssueSummaryUpdateInput>();
            result.ViewpointToDeleteId = new int[0];
            result.DefaultViewpointId = DefaultViewport?.Id ?? 0;
            return result;
        }

        /// <summary>
        /// Lists the base errors first, then each custom attribute's errors in list order,
        /// evaluated lazily.
        /// </summary>
        public override IEnumerable<CollaborationPropertyValidationResult> GetAllErrors()
        {
            IEnumerable<CollaborationPropertyValidationResult> customAttributeErrors = CustomAttributes.SelectMany(ca => ca.GetAllErrors());
            return base.GetAllErrors().Concat(customAttributeErrors);
        }

        /// <summary>
        /// Built once for the type. DefaultViewport is left out because its setter throws for a
        /// viewport not in this issue's Viewports, which would happen for the source's viewport;
        /// CopyViewports sets it instead.
        /// </summary>
        private static IReadOnlyCollection<PropertyInfo> WriteableProperties { get; } =
            CollaborationIssueExtensions.GetWriteableProperties<BimTrackIssue>()
            .Where(p => p.Name != nameof(DefaultViewport)).ToArray();
    }
}
