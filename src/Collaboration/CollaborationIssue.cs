using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using Eltador;

using GlmSharp;

namespace Eltador.ViewModels.Collaboration;

/// <summary>An issue to be discussed with other collaborators.</summary>
[Serializable]
[DebuggerDisplay("Title: {Title}")]
public class CollaborationIssue : ObservableObject, IEmbeddedCollaborationIssue
{
	private CollaborationIssueState _state;
	private string _title;
	private string _description;
	private Guid _image;
	private vec3? _position;
	private vec3? _cameraPosition;
	private quat? _cameraCameraOrientation = quat.Identity;
	private DateTimeOffset _lastModified;

	// Validation.
	private ICollaborationIssueValidator? _validator;

	/// <summary>Gets the numeric ID of this issue.</summary>
	public int Id { get; }

	/// <summary>Gets the date when this collaboration issue was created.</summary>
	public DateTimeOffset CreationDate { get; protected internal set; }

	/// <summary>Gets the name of the person who created this collaboration issue.</summary>
	public string Author { get; }

	/// <summary>Gets the external GUID of this issue.</summary>
	/// <remarks>
	/// This is a temporary solution until we have a proper way of interacting with the cloud. When this issue is
	/// uploaded to the cloud, it will be given a proper GUID by the cloud API.
	/// </remarks>
	public Guid ExternalGuid { get; }

	/// <summary>Gets all the comments on this issue.</summary>
	public CollaborationIssueCommentCollection Comments { get; }

	/// <summary>Gets or sets the state of this issue.</summary>
	public CollaborationIssueState State
	{
		get => _state;
		set
		{
			// Once a state is set, assigning null is ignored, so the state can never be cleared
			// again; only the very first assignment may be null.
			if (_state is not null && value is null)
				return;

			SetProperty(ref _state, value);
		}
	}

	/// <summary>Gets or sets the title of this collaboration issue.</summary>
	public string Title
	{
		get => _title;
		set => SetProperty(ref _title, value);
	}

	/// <summary>Gets or sets the description of this issue.</summary>
	public string Description
	{
		get => _description;
		set => SetProperty(ref _description, value);
	}

	/// <summary>Gets or sets the GUID of this issue's optionally attached image.</summary>
	public Guid Image
	{
		get => _image;
		set => SetProperty(ref _image, value);
	}

	/// <summary>Gets or sets the world position of the issue in the SceneModel, if specified.</summary>
	/// <remarks>
	/// This is a 3D vector. It can be thought of as a point in space. Whether it is a point in/on the active scene, or
	/// a coordinate in the context of the current COBie document (or something else entirely) is dependent on whether
	/// the <see cref="IEmbeddedCollaborationIssue"/> interface is implemented.
	/// </remarks>
	public vec3? Position
	{
		get => _position;
		set => SetProperty(ref _position, value);
	}

	/// <summary>Gets or sets the world position of the camera in the SceneModel, if specified.</summary>
	/// <remarks>
	/// This is a 3D vector. It can be thought of as a point in space representing the location of the issue's default
	/// viewport camera.
	/// </remarks>
	public vec3? CameraPosition
	{
		get => _cameraPosition;
		set => SetProperty(ref _cameraPosition, value);
	}

	/// <summary>Gets or sets the orientation of the camera in the SceneModel, if specified.</summary>
	public quat? CameraOrientation
	{
		get => _cameraCameraOrientation;
		set => SetProperty(ref _cameraCameraOrientation, value);
	}

	/// <summary>Gets the timestamp of the latest edit to this collaboration issue.</summary>
	/// <remarks>
	/// The timestamp is updated through explicit method calls on this class as well as implicitly when properties on
	/// this are changed. This means that, generally speaking, setting a property like <see cref="Title"/> on this
	/// class will by definition always update the modification date of this collaboration issue to the current time.
	/// </remarks>
	public DateTimeOffset LastModified
	{
		get => _lastModified;
		protected internal set => SetProperty(ref _lastModified, value);
	}

	/// <inheritdoc/>
	ICollaborationIssue IViewport.Owner => this;

	/// <inheritdoc />
	IViewport ICollaborationIssue.DefaultViewport
	{
		// This issue is its own single viewport, so reading the default viewport returns this
		// instance and replacing it throws.
		get => this;
		set => throw new NotSupportedException("An embedded issue only supports one viewport: itself.");
	}

	/// <summary>
	/// Creates a new instance of the <see cref="CollaborationIssue"/> which can represent a collaboration issue which
	/// exists in some environment, or alternatively a new issue which has not yet been created.
	/// </summary>
	/// <param name="id">The non-global ID of this issue.</param>
	/// <param name="externalGuid">The external GUID of this issue.</param>
	/// <param name="author">The name of the person who created this issue.</param>
	/// <param name="creationDate">The date when this issue was created.</param>
	/// <param name="template">
	/// If specified, the issue values will be copied from this template, and this instance will be initialized with
	/// the comments from the template. The creation date will be kept.
	/// </param>
	public CollaborationIssue(int id, Guid externalGuid, string author, DateTimeOffset creationDate, ICollaborationIssue? template = null)
		: this(id, externalGuid, author, creationDate, template?.Comments)
	{
		// Copy the data in the template if provided.
		if (template is not null)
		{
			// CopyFromInternal also copies the template's LastModified; the next line replaces
			// that with the creation date.
			CopyFromInternal(template);

			// We won't store this data change in record: We're 'loading in' data, so let's pretend that this class
			// was loaded with the exact same values as the template.
			LastModified = creationDate;
		}
	}

	/// <summary>
	/// Creates a new instance of the <see cref="CollaborationIssue"/> class by copying the specified
	/// <paramref name="template"/> object (sharing its Comments collection).
	/// </summary>
	/// <param name="template">An existing collaboration issue to copy.</param>
	public CollaborationIssue(ICollaborationIssue template)
		: this(template.Id, template.ExternalGuid, template.Author, template.CreationDate)
	{
		// Comments is get-only and not in WriteableProperties, so it is assigned here directly,
		// sharing the template's collection instance.
		CopyFromInternal(template);
		Comments = template.Comments;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CollaborationIssue"/> class when the specified
	/// <paramref name="comments"/> and any other values have already been determined.
	/// </summary>
	/// <param name="id">See <see cref="Id"/>.</param>
	/// <param name="externalGuid">See <see cref="ExternalGuid"/>.</param>
	/// <param name="author">See <see cref="Author"/>.</param>
	/// <param name="creationDate">See <see cref="CreationDate"/>.</param>
	/// <param name="comments">See <see cref="Comments"/>.</param>
	protected CollaborationIssue(
		int id,
		Guid externalGuid,
		string author,
		DateTimeOffset creationDate,
		CollaborationIssueCommentCollection? comments)
	{
		Id = id;
		ExternalGuid = externalGuid;
		Author = author;
		CreationDate = creationDate;
		Comments = comments ?? new CollaborationIssueCommentCollection();
	}

	/// <inheritdoc/>
	/// <exception cref="ArgumentException">
	/// The specified issue ID does not match the ID of this issue, and this issue is not new.
	/// </exception>
	public virtual void CopyFrom(ICollaborationIssue other)
	{
		// A new issue may take data from any issue; an existing issue only accepts data from an
		// issue with the same Id.
		if (Id != other.Id && !this.IsNewIssue())
			throw new ArgumentException("Data can only be copied from an issue with the same ID as this one.");

		CopyFromInternal(other);
	}

	private void CopyFromInternal(ICollaborationIssue other)
	{
		// Property setters fire change notifications, so each copied value stamps LastModified
		// with the current time until the final assignment below replaces it.
		foreach (PropertyInfo property in WriteableProperties)
			property.SetValue(this, property.GetValue(other));
		LastModified = other.LastModified;
	}

	/// <summary>Updates the modification date of this issue to the current time.</summary>
	public void Touch()
	{
		LastModified = DateTimeOffset.Now;
	}

	/// <summary>
	/// Raises a property change notification for <see cref="LastModified"/>.
	/// </summary>
	public void RefreshLastModifiedDate()
	{
		RaisePropertyChanged(nameof(LastModified));
	}

	/// <inheritdoc />
	protected override void OnPropertyChanged(string propertyName)
	{
		// LastModified and HasErrors are excluded because changing LastModified raises
		// OnPropertyChanged again, and stamping it from inside its own notification would recurse
		// without end.
		if (propertyName is not ("HasErrors" or nameof(LastModified)))
		{
			// Every other property change stamps the current time, which is why constructors and
			// CopyFromInternal restore LastModified afterwards instead of leaving the copy time.
			LastModified = DateTimeOffset.Now;
			// Each changed property also raises ErrorsChanged for that name, so bound views
			// re-query GetErrors after every edit.
			OnErrorsChanged(propertyName);
		}
	}

	/// <inheritdoc cref="INotifyDataErrorInfo.ErrorsChanged" />
	public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

	/// <inheritdoc />
	/// <remarks>
	/// By default, an issue has no validation at all. In such cases this property will always evaluate to
	/// <see langword="false" />.
	/// </remarks>
	public bool HasErrors => _validator is not null;

	/// <summary>Raises the <see cref="ErrorsChanged" /> event.</summary>
	/// <param name="propertyName">See <see cref="DataErrorsChangedEventArgs.PropertyName" />.</param>
	protected void OnErrorsChanged(string propertyName)
	{
		ErrorsChanged?.Invoke(this, new(propertyName));
	}

	/// <summary>
	/// Sets the validator of this issue. If specified, issue properties will be validated.
	/// </summary>
	/// <param name="validator">The validator to use for this issue.</param>
	public void SetValidator(ICollaborationIssueValidator validator)
	{
		_validator = validator;
		// A null property name in ErrorsChanged signals that the errors of every property may have
		// changed.
		ErrorsChanged?.Invoke(this, new(null));
		RaisePropertyChanged(nameof(HasErrors));
	}

	/// <inheritdoc cref="INotifyDataErrorInfo.GetErrors(string?)" />
	public IEnumerable<CollaborationPropertyValidationResult> GetErrors(string propertyName)
	{
		var result = _validator?.Validate(this, propertyName);
		// The validator returns one result per property, or null for none; a null result becomes
		// an empty sequence.
		return result is not null ? new[] { result } : Enumerable.Empty<CollaborationPropertyValidationResult>();
	}

	System.Collections.IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) => GetErrors(propertyName);

	/// <summary>Gets a collection containing a result for every property's validation on this issue.</summary>
	/// <remarks>
	/// Unlike <see cref="GetErrors(string)"/>, this method returns the validation results of all properties at once.
	/// </remarks>
	public virtual IEnumerable<CollaborationPropertyValidationResult> GetAllErrors()
	{
		// Validates every public property of the runtime type, including those of derived classes,
		// and drops the null results.
		return _validator is not null
			? GetType().GetProperties()
				.Select(p => _validator.Validate(this, p.Name))
				.Where(r => r is not null)
			: Enumerable.Empty<CollaborationPropertyValidationResult>();
	}

	/// <summary>
	/// Built once per type. LastModified is excluded because CopyFromInternal assigns it last,
	/// after the other setters have overwritten it with the current time.
	/// </summary>
	private static IReadOnlyCollection<PropertyInfo> WriteableProperties { get; } = typeof(CollaborationIssue)
		.GetProperties()
		.Where(p => p.CanWrite && p.Name != nameof(LastModified))
		.ToArray();
}
