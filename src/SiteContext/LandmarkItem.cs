/*
 * Scene item for a landmark in the site context layer, carrying its landmark type and metadata. A
 * landmark without an invariant name gets a number from a counter kept per landmark type, which
 * the caller shares across all landmarks it builds. GetDisplayName looks up the name for a
 * culture, falls back to a generic per-type format, and caches the result per culture.
 */
using System.Collections.Generic;
using System.Globalization;
using Eltador.SceneModel;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;

namespace Eltador.ViewModels.SiteContext
{
    public class LandmarkItem : SiteContextVisualItem
    {
        private readonly int? _unnamedLandmarkId;
        
        private (CultureInfo Culture, string Name) _displayName;

        /// <summary>
        /// The name of the landmark
        /// </summary>
        public override string Name { get; }

        /// <summary>
        /// The type of Landmark this is
        /// </summary>
        public LandmarkType LandmarkType { get; }
        
        public SiteContextLandmarkMetaData MetaData { get; }

        public LandmarkItem(SiteContextLayer layer, SiteContextLandmarkMetaData metaData, MeshData meshData, Dictionary<LandmarkType, int> unnamedLandmarkCounts)
            : base(layer, metaData, meshData)
        {
            LandmarkType = metaData.LandmarkType;
            MetaData = metaData;
            bool hasName = SiteContextPanelViewModel.TryGetDisplayName(metaData, CultureInfo.InvariantCulture, out var name);

            if (!hasName)
            {
                // The <unknown #> never gets localized because it's fairly obscure and is un-editable
                _unnamedLandmarkId = unnamedLandmarkCounts.AddOrUpdate(LandmarkType, _ => 1, (t, i) => i + 1);
                name = $"{LandmarkType} {_unnamedLandmarkId}";
            }

            Name = name;
        }

        public override string GetDisplayName(CultureInfo culture)
        {
            // The cache starts with a null culture, so the first call with a real culture always
            // computes the name.
            if (!Equals(_displayName.Culture, culture))
            {
                if (!SiteContextPanelViewModel.TryGetDisplayName(MetaData, culture, out var displayName))
                {
                    // The generic format depends on the landmark type and is filled with this
                    // landmark's number, which is null for named landmarks.
                    displayName = string.Format(
                        SiteContextPanelViewModel.GetGenericBaseLandmarkName(LandmarkType), 
                        _unnamedLandmarkId);
                }
                
                _displayName = (culture, displayName);
            }
            
            return _displayName.Name;
        }
    }
}
