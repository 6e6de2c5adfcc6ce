/*
 * Scene item for a building in the site context layer, named from its metadata and placed under
 * the street supplied by a street builder. The constructor registers the building with that
 * builder and numbers buildings that lack a street or an invariant name. GetDisplayName looks up
 * the name for a culture and caches it until a different culture is requested.
 */
using System.Globalization;
using System.Linq;
using Eltador.Localization;
using Eltador.SceneModel;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;

namespace Eltador.ViewModels.SiteContext
{
    public class BuildingItem : SiteContextVisualItem
    {
        private readonly int? _unknownBuildingIndex;

        private (CultureInfo Culture, string? Name) _displayName;

        /// <summary>
        /// The name of the building
        /// </summary>
        public override string Name { get; }

        /// <summary>
        /// The Street the building belongs too
        /// </summary>
        public StreetItem? Street { get; }
        
        public SiteContextBuildingMetaData MetaData { get; }

        /// <summary>
        /// Default constructor for buildings
        /// </summary>
        public BuildingItem(SiteContextLayer layer, StreetItem.StreetBuilder streetBuilder, SiteContextBuildingMetaData metaData, MeshData meshData)
            : base(layer, metaData, meshData)
        {
            MetaData = metaData;
            Street = streetBuilder.Street;

            if (Street == null || !SiteContextPanelViewModel.TryGetDisplayName(metaData, CultureInfo.InvariantCulture, out var name))
            {
                // The <unknown #> never gets localized because it's fairly obscure and is un-editable
                _unknownBuildingIndex = streetBuilder.Buildings.Count(b => b._unknownBuildingIndex != null) + 1;
                name = $"[Unknown #{_unknownBuildingIndex}]";
            }

            // With a street named "Main" and a name "12", the result is "Main 12".
            Name = Street != null ? Street.Name + " " + name : name;

            streetBuilder.Buildings.Add(this);
        }

        public override string GetDisplayName(CultureInfo culture)
        {
            // The cache starts with a null culture, so the first call with a real culture always
            // computes the name.
            if (!Equals(_displayName.Culture, culture))
            {
                if (!SiteContextPanelViewModel.TryGetDisplayName(MetaData, culture, out var displayName))
                {
                    // Falls back to the localized generic format filled with the unknown index,
                    // which is null when none was assigned.
                    displayName = string.Format(Eltador.Localization.SiteContext.SiteContextData_GenericBuilding_Name, _unknownBuildingIndex);
                }
                
                _displayName = (culture, displayName);
            }
            
            return _displayName.Name!;
        }
    }
}
