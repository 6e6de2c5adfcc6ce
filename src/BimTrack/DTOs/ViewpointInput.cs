using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// Input for creating a viewpoint. Set only the camera that matches ViewType. The other members
    /// are left out when null.
    /// </summary>
    [Serializable]
    public class ViewpointInput
    {
        /// <summary>
        /// One of Plan ( 1 ), Perspective ( 2 ), Orthogonal ( 3 ) or Unknown ( 4 )
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ViewType ViewType { get; set; }

        /// <summary>
        /// if <see cref="ViewType"/>.Perspective is the parameter for the view's camera's position, direction and field of view
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public PerspectiveCamera PerspectiveCamera { get; set; }

        /// <summary>
        /// If <see cref="ViewType"/>.Orthogonal is the parameter for the view's camera's position, direction and height data
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public OrthogonalCamera OrthogonalCamera { get; set; }

        /// <summary>
        /// When used will perform operations according to the viewport cliping data for the view
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ViewStateSummary ViewpointViewState { get; set; }

        /// <summary>
        /// Optional - Name of the view of Pinpoint
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ViewName { get; set; }

        /// <summary>
        /// Optional - Model name that is related to this pinpoint
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ModelName { get; set; }

        /// <summary>
        /// Optional - When <see cref="ViewType"/> is <see cref="ViewType.Unknown"/> 
        /// </summary>
        /// <example>
        ///     {  “ximMRPinpointSceneView” : {  “manualLocation” : { “x” : 0.0, “y” : 0.0, “z” : 0.0 } }  }
        /// </example>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Point3D ManualLocation { get; set; }
    }
}
