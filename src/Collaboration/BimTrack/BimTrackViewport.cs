/*
 * An observable BimTrack viewpoint holding a name, a pin position, an image id and an optional
 * camera in renderer coordinates. It is built from a BimTrack DTO or copied from a template, and
 * ToSummary turns it back into a DTO. Once construction is marked complete, every property change
 * stamps LastModified with the current time.
 */
using System;
using GlmSharp;
using Eltador.ViewModels.BimTrack.DTOs;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    public class BimTrackViewport : ObservableObject, IViewport
    {
        public int Id { get; }
        public IBimTrackIssue Owner { get; }
        ICollaborationIssue IViewport.Owner => Owner;

        /// <summary>
        /// Stays false during construction, so setting values there does not stamp LastModified.
        /// </summary>
        private bool _fullyConstructed;
        private string _name;
        private vec3? _position;
        private Guid _viewportImage;
        private vec3? _cameraPosition;
        /// <summary>
        /// Starts as the identity rotation, so a viewport without a camera from the DTO still has
        /// an orientation.
        /// </summary>
        private quat? _cameraCameraOrientation = quat.Identity;
        private DateTimeOffset _lastModified;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public vec3? Position
        {
            get => _position;
            set => SetProperty(ref _position, value);
        }

        public Guid Image
        {
            get => _viewportImage;
            set => SetProperty(ref _viewportImage, value);
        }

        public vec3? CameraPosition
        {
            get => _cameraPosition;
            set => SetProperty(ref _cameraPosition, value);
        }

        public quat? CameraOrientation
        {
            get => _cameraCameraOrientation;
            set => SetProperty(ref _cameraCameraOrientation, value);
        }

        public DateTimeOffset LastModified
        {
            get => _lastModified;
            protected set => SetProperty(ref _lastModified, value);
        }

        /// <summary>
        /// Leaves _fullyConstructed false, so LastModified is not updated until the caller calls
        /// MarkAsFullyConstructed.
        /// </summary>
        public BimTrackViewport(int id, BimTrackIssue owner)
        {
            Id = id;
            Owner = owner;
        }

        public BimTrackViewport(Viewpoint dto, BimTrackIssue owner)
            : this(dto.Id, owner)
        {

            Name = dto.ViewName;
            // Without a perspective camera, CameraPosition stays null and ToSummary later reports
            // an orthographic view.
            if (dto.PerspectiveCamera != null)
            {
                var (acPosition, acOrientation) = BimTrackToEltadorConverter.ToEltadorTransform
                    (dto.PerspectiveCamera.CameraPosition,
                     dto.PerspectiveCamera.CameraDirection,
                     dto.PerspectiveCamera.CameraUpVector);

                CameraPosition = acPosition;
                CameraOrientation = acOrientation;
            }

            var point = dto.Pinpoint?.Position;
            if (point != null)
            {
                Position = BimTrackToEltadorConverter.Point3DToVec3(point);
            }

            if (dto.Image != null)
            {
                // The DTO's numeric image id is stored as a guid through IdToGuid.
                Image = BimTrackToEltadorConverter.IdToGuid(dto.Image.Id);
            }

            MarkAsFullyConstructed();
        }

        public BimTrackViewport(BimTrackIssue owner, BimTrackViewport template)
        {
            Owner = owner;
            Id = template.Id;
            // Copied before MarkAsFullyConstructed, so these assignments leave LastModified alone;
            // the template's timestamp is then set explicitly.
            this.CopyFrom(template);
            LastModified = template.LastModified;
            MarkAsFullyConstructed();
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            // LastModified is excluded because setting it raises its own change notification,
            // which would otherwise start an endless loop of updates.
            if (_fullyConstructed && propertyName != nameof(LastModified))
            {
                LastModified = DateTimeOffset.Now;
            }
        }

        public void MarkAsFullyConstructed()
        {
            _fullyConstructed = true;
        }


        /// <summary>
        /// A camera is written only when CameraPosition is set, with a fixed 45 field of view;
        /// positions go back through the inverse coordinate conversion.
        /// </summary>
        public ViewpointInput ToSummary()
        {
            PerspectiveCamera camera = null;

            if (CameraPosition.HasValue)
            {
                var (bimTrackDirection, bimTrackUp) = BimTrackToEltadorConverter.QuatToPoint3Ds(CameraOrientation.Value);

                camera = new PerspectiveCamera
                {
                    CameraPosition = BimTrackToEltadorConverter.Vec3ToPoint3D(CameraPosition.Value),
                    CameraDirection = bimTrackDirection,
                    CameraUpVector = bimTrackUp,
                    FieldOfView = 45
                };
            }

            return new ViewpointInput
            {
                ViewName = Name,
                ManualLocation = Position.HasValue ? BimTrackToEltadorConverter.Vec3ToPoint3D(Position.Value) : null,
                ViewType = camera != null ? ViewType.Perspectiveviewport : ViewType.Orthographicviewport,
                PerspectiveCamera = camera
            };
        }
        /// <summary>
        /// True when there is no camera, no pin position and no image; the name and orientation do
        /// not count.
        /// </summary>
        public bool CheckIfEmpty()
        {
            return !CameraPosition.HasValue && !Position.HasValue && Image == Guid.Empty;
        }
    }
}
