/*
 * Translates collaboration issues to and from BCF data structures. Export builds one topic per
 * issue, in order. Each topic has a markup with one viewpoint and its comments, a visualization
 * info whose Guid matches that viewpoint, and a snapshot forced into PNG. Import rebuilds issues
 * from topics, numbering them from 1 and restoring camera, marker position and comments. The
 * marker survives a round trip as a bitmap entry named "issuePositionIcon.jpg". It is written only
 * when the marker differs from the camera, and read back only when exactly one such entry exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.ViewModels.Collaboration.Bcf;
using Eltador.ViewModels.Collaboration.Bcf.Dto;
using SkiaSharp;
using glm = GlmSharp;

namespace Eltador.ViewModels.Collaboration;

public class CollaborationIssueConverter
{
    /// <summary>
    /// Used as the field of view of every exported perspective camera, since the conversion reads
    /// none from the issue.
    /// </summary>
    private const double BcfFieldOfViewDefault = 45.0;

    /// <summary>
    /// Wraps the project name in a project extension and pairs it with the topics built from the
    /// issues; one failing issue makes the whole call fail.
    /// </summary>
    public async Task<BcfProjectData> ConvertToBcfProjectDataAsync(ICollection<IEmbeddedCollaborationIssue> issues,
        ICollaborationIssuesProvider issuesProvider, string projectName, IImageLoader imageLoader)
    {
        var projectExtension = new ProjectExtension
        {
            Project = new Project
            {
                Name = projectName
            }
        };

        var bcfTopics = await ConstructBcfTopicsAsync(issues, imageLoader, issuesProvider);
        return new BcfProjectData(projectExtension, bcfTopics);
    }

    /// <summary>
    /// Issues are handled one after another in collection order, so topics keep that order; the
    /// first failure ends the loop and is rethrown with that issue's id and title, discarding
    /// topics already built.
    /// </summary>
    private async Task<List<BcfTopicData>> ConstructBcfTopicsAsync(ICollection<IEmbeddedCollaborationIssue> issues,
        IImageLoader imageLoader, ICollaborationIssuesProvider issuesProvider)
    {
        var bcfTopicData = new List<BcfTopicData>();

        foreach (var issue in issues)
        {
            try
            {
                //Construct markup.bcf
                Markup markup = ConstructMarkup(issue);

                //Construct visualizationInfo.bcfv
                VisualizationInfo visualizationInfo =
                    ConstructVisualizationInfo(issue, markup.Viewpoints[0].Guid);

                //Export the issues snapshot
                var imageData = await issuesProvider.LoadResourceAsync(issue.Image);

                // BCF requires an Png image. If the current image is no Png, it needs to be converted.
                byte[] convertedImage = null;
                // A resource without data yields a topic whose snapshot is null instead of an
                // error.
                if (imageData.Data != null)
                {
                    // SKCodec.Create returns null for bytes in a format it does not recognize, and
                    // such data is sent to the converter just like a non-PNG image.
                    using var codec = SKCodec.Create(new SKMemoryStream(imageData.Data));
                    if (codec == null || codec.EncodedFormat != SKEncodedImageFormat.Png)
                    {
                        try
                        {
                            convertedImage = imageLoader.ConvertToPng(imageData.Data);
                        }
                        catch (Exception e)
                        {
                            // The outer catch wraps this again, adding the issue id and title.
                            throw new ApplicationException("Could not convert issue image to PNG.", e);
                        }
                    }
                    else
                    {
                        // Data already in PNG is passed through as is, without re-encoding.
                        convertedImage = imageData.Data;
                    }
                }

                bcfTopicData.Add(new BcfTopicData(markup, visualizationInfo, convertedImage));
            }
            catch (Exception e)
            {
                throw new ApplicationException($"Could not convert issue {issue.Id} (\"{issue.Title}\") to BCF.", e);
            }
        }

        return bcfTopicData;
    }

    private Markup ConstructMarkup(IEmbeddedCollaborationIssue issue)
    {
        // ModifiedDateSpecified marks the modified date as present; import checks this flag to
        // choose between the stored date and the current time.
        var topic = new Topic
        {
            Guid = issue.ExternalGuid.ToString(),
            Title = issue.Title,
            Index = issue.Id,
            TopicStatus = BcfStatusToCollaborationStateConverter.ConvertCollaborationIssueStateToBcf(issue.State),
            Description = issue.Description,
            CreationAuthor = issue.Author,
            CreationDate = issue.CreationDate.DateTime,
            ModifiedDate = issue.LastModified.DateTime,
            ModifiedDateSpecified = true
        };

        // The viewpoint Guid reuses the issue's image Guid, and the same string becomes the
        // visualization info Guid, linking the two; the file names are fixed because each topic
        // has exactly one viewpoint and one snapshot.
        var viewPoint = new ViewPoint
        {
            Guid = issue.Image.ToString(),
            Viewpoint = "viewpoint.bcfv",
            Snapshot = "snapshot.png"
        };

        // Comment Guids are kept so import can recreate comments with the same identity.
        var comments = issue.Comments.Select(ToBcfComment).ToArray();

        return new Markup
        {
            Topic = topic,
            Viewpoints = new[] { viewPoint },
            Comment = comments
        };
    }

    private Comment ToBcfComment(CollaborationIssueComment collaborationIssueComment)
    {
        // Only the creation date is mapped, so the comment's modified date is marked absent.
        return new Comment
        {
            Author = collaborationIssueComment.Author,
            Comment1 = collaborationIssueComment.Text,
            Date = collaborationIssueComment.CreationDate.DateTime,
            Guid = collaborationIssueComment.Guid.ToString(),
            ModifiedDateSpecified = false
        };
    }

    private VisualizationInfo ConstructVisualizationInfo(IEmbeddedCollaborationIssue issue, string viewPointGuid)
    {
        // A missing camera position becomes the origin and a missing orientation the identity
        // rotation, so each exported viewpoint has a complete perspective camera.
        var position = issue.CameraPosition ?? glm.vec3.Zero;
        var forward = Calculator.ForwardFromQuat(issue.CameraOrientation.GetValueOrDefault(glm.quat.Identity));
        var up = Calculator.UpFromQuat(issue.CameraOrientation.GetValueOrDefault(glm.quat.Identity));

        var visualizationInfo = new VisualizationInfo
        {
            Guid = viewPointGuid,
            PerspectiveCamera = new PerspectiveCamera
            {
                CameraViewPoint = new Point
                {
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                },
                CameraDirection = new Direction
                {
                    X = forward.x,
                    Y = forward.y,
                    Z = forward.z,
                },
                CameraUpVector = new Direction
                {
                    X = up.x,
                    Y = up.y,
                    Z = up.z,
                },
                FieldOfView = BcfFieldOfViewDefault
            }
        };

        // Example: marker (1,2,3) with camera (0,0,0) adds one bitmap at (1,2,3); a marker equal
        // to the camera adds none, because import falls back to the camera position anyway.
        if (issue.Position is not null && issue.Position != issue.CameraPosition)
        {
            VisualizationInfoBitmap visualizationInfoBitmap =
                ConstructVisualizationInfoBitmap(issue.Position.Value);
            visualizationInfo.Bitmap = new[] { visualizationInfoBitmap };
        }

        return visualizationInfo;
    }

    private VisualizationInfoBitmap ConstructVisualizationInfoBitmap(glm.vec3 issuePosition)
    {
        // Import looks up the marker by this exact reference string, so both places must change
        // together.
        return new VisualizationInfoBitmap
        {
            Reference = "issuePositionIcon.jpg",
            Location = new Point
            {
                X = issuePosition.x,
                Y = issuePosition.y,
                Z = issuePosition.z
            }
        };
    }
    
    /// <summary>
    /// Ids are local sequence numbers starting at 1 in input order, not the topic Index: three
    /// topics get ids 1, 2 and 3. Snapshot bytes are returned unchanged beside each issue.
    /// </summary>
    public ICollection<(IEmbeddedCollaborationIssue Issue, byte[] Snapshot)> ConvertBcfTopicsToIssues(
        ICollection<BcfTopicData> bcfTopics)
    {
        var issuesWithSnapshots = new List<(IEmbeddedCollaborationIssue Issue, byte[] Snapshot)>();
        var issueId = 1;
        foreach (var bcfTopic in bcfTopics)
        {
            var bcfMarkup = bcfTopic.Markup;
            // A topic without a modified date is stamped with the local current time of the
            // import.
            DateTime modified = DateTime.Now;
            if (bcfMarkup.Topic.ModifiedDateSpecified)
            {
                modified = bcfMarkup.Topic.ModifiedDate;
            }

            // new Guid throws a FormatException for a malformed topic Guid, which ends the whole
            // import.
            var issue = new DeserializedIssue(id: issueId,
                externalGuid: new Guid(bcfMarkup.Topic.Guid),
                author: bcfMarkup.Topic.CreationAuthor,
                creationDate: bcfMarkup.Topic.CreationDate,
                lastModified: modified,
                comments: Array.Empty<CollaborationIssueComment>())
            {
                State = BcfStatusToCollaborationStateConverter.ConvertBcfToCollaborationIssueState(
                    bcfMarkup.Topic.TopicStatus),
                Title = bcfMarkup.Topic.Title,
                Description = bcfMarkup.Topic.Description
            };

            // The issue starts with no camera and an empty comment list; both are filled in
            // afterwards.
            SetIssuesCameraAndPositionIfAvailable(issue, bcfTopic.VisualizationInfo);
            SetIssueCommentsIfAvailable(issue, bcfMarkup.Comment);
            issuesWithSnapshots.Add((issue, bcfTopic.Snapshot));
            issueId++;
        }

        return issuesWithSnapshots;
    }

    private void SetIssuesCameraAndPositionIfAvailable(IEmbeddedCollaborationIssue issue,
        VisualizationInfo visualizationInfo)
    {
        // A perspective camera takes precedence over an orthogonal one; only position, direction
        // and up vector are read. With neither, the camera stays unset.
        if (visualizationInfo.PerspectiveCamera is not null)
        {
            var perspectiveCamera = visualizationInfo.PerspectiveCamera;
            issue.CameraPosition = PointToVec3(perspectiveCamera.CameraViewPoint);
            // Orientation is rebuilt from direction and up vector in double precision, then
            // narrowed to a single-precision quaternion.
            issue.CameraOrientation =
                (glm.quat)Calculator.ForwardUpRotation(
                    (glm.dvec3)DirectionToVec3(perspectiveCamera.CameraDirection),
                    (glm.dvec3)DirectionToVec3(perspectiveCamera.CameraUpVector));
        }
        else if (visualizationInfo.OrthogonalCamera is not null)
        {
            var orthogonalCamera = visualizationInfo.OrthogonalCamera;
            issue.CameraPosition = PointToVec3(orthogonalCamera.CameraViewPoint);
            issue.CameraOrientation =
                (glm.quat)Calculator.ForwardUpRotation(
                    (glm.dvec3)DirectionToVec3(orthogonalCamera.CameraDirection),
                    (glm.dvec3)DirectionToVec3(orthogonalCamera.CameraUpVector));
        }

        // The marker defaults to the camera position, matching export, which omits the bitmap when
        // the two are equal.
        issue.Position = issue.CameraPosition;

        if (visualizationInfo.Bitmap is not null)
        {
            //find icon defining visual position and...
            var visPosition =
                visualizationInfo.Bitmap.Where(x => x.Reference == "issuePositionIcon.jpg")
                    .ToList();
            //add issue visual position (ignore multiple positions defined)
            if (visPosition.Count == 1)
            {
                // Zero or several matching entries leave the marker at the camera position.
                issue.Position = PointToVec3(visPosition[0].Location);
            }
        }

    }

    private void SetIssueCommentsIfAvailable(IEmbeddedCollaborationIssue issue, IEnumerable<Comment> bcfComments)
    {
        // Topics without comments keep the empty list set at construction.
        if (bcfComments == null)
        {
            return;
        }
        foreach (Comment bcfComment in bcfComments)
        {
            // A malformed comment Guid throws a FormatException here.
            issue.Comments.AppendAsync(new CollaborationIssueComment(
                guid: new Guid(bcfComment.Guid),
                author: bcfComment.Author,
                creationDate: bcfComment.Date,
                text: bcfComment.Comment1));
        }
    }


    /// <summary>
    /// Builds a double-precision vector and narrows it to single precision.
    /// </summary>
    private glm.vec3 PointToVec3(Point point)
    {
        return (glm.vec3)new glm.dvec3(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Directions are copied without normalization.
    /// </summary>
    private glm.vec3 DirectionToVec3(Direction direction)
    {
        return (glm.vec3)new glm.dvec3(direction.X, direction.Y, direction.Z);
    }
}
