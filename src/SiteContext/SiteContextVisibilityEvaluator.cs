/*
 * Decides which site context elements a visibility setting hides. IsHidden checks the global flag
 * first, then the category flag for each element type, then its explicit element key.
 * GetHiddenItems filters a sequence with those rules, while GetExplicitlyHiddenItems considers
 * only the explicit keys.
 */
using System.Collections.Generic;
using System.Linq;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;

namespace Eltador.ViewModels.SiteContext
{
	public static class SiteContextVisibilityEvaluator
	{
    	/// <summary>
    	/// When everything is hidden, the input sequence is returned unfiltered; otherwise the
    	/// filter is lazy and runs again on each enumeration.
    	/// </summary>
    	public static IEnumerable<SiteContextMetaData> GetHiddenItems(IEnumerable<SiteContextMetaData> metaData, SiteContextVisibility visibility)
    	{
    		if (visibility.IsEverythingHidden)
    			return metaData;

    		return metaData.Where(m => IsHidden(m, visibility));
    	}
        
    	public static bool IsHidden(SiteContextMetaData metadata, SiteContextVisibility visibility)
    	{
    		if (visibility.IsEverythingHidden)
    			return true;

    		// Because && binds tighter than ||, a building is hidden when all buildings are
    		// hidden, when unknown buildings are hidden and its street is null or empty, when its
    		// street is a hidden group, or when its own key is hidden; for example, a building
    		// whose Street is "" is hidden with AreUnknownBuildingsHidden set, even with no key.
    		// Elevations have no category flag, and other metadata types are hidden only by the
    		// global flag.
    		return metadata switch
    		{
    			SiteContextBuildingMetaData building => visibility.AreBuildingsHidden || visibility.AreUnknownBuildingsHidden && string.IsNullOrEmpty(building.Street) || visibility.HiddenBuildingGroups.Contains(building.Street) || visibility.HiddenElements.Contains(new SiteContextMetaDataKey(building.Id, SiteContextMetaDataType.Building)),
    			SiteContextStreetMetaData street => visibility.AreStreetsHidden || visibility.HiddenElements.Contains(new SiteContextMetaDataKey(street.Id, SiteContextMetaDataType.Street)),
    			SiteContextLandmarkMetaData landmark => visibility.AreLandmarksHidden || visibility.HiddenElements.Contains(new SiteContextMetaDataKey(landmark.Id, SiteContextMetaDataType.Landmark)),
    			SiteContextElevationMetaData elevation => visibility.HiddenElements.Contains(new SiteContextMetaDataKey(elevation.Id, SiteContextMetaDataType.Elevation)),
    			_ => false
    		};
    	}
        
    	/// <summary>
    	/// Ignores the global and category flags and counts only per-element keys; unlike
    	/// GetHiddenItems, the result is built into a list at once.
    	/// </summary>
    	public static IEnumerable<SiteContextMetaData> GetExplicitlyHiddenItems(IEnumerable<SiteContextMetaData> metaData, SiteContextVisibility visibility)
    	{
    		return metaData.Where(m => m switch
    		{
    			SiteContextBuildingMetaData building => visibility.HiddenElements.Contains(new SiteContextMetaDataKey(building.Id, SiteContextMetaDataType.Building)),
    			SiteContextStreetMetaData street => visibility.HiddenElements.Contains(new SiteContextMetaDataKey(street.Id, SiteContextMetaDataType.Street)),
    			SiteContextLandmarkMetaData landmark => visibility.HiddenElements.Contains(new SiteContextMetaDataKey(landmark.Id, SiteContextMetaDataType.Landmark)),
    			SiteContextElevationMetaData elevation => visibility.HiddenElements.Contains(new SiteContextMetaDataKey(elevation.Id, SiteContextMetaDataType.Elevation)),
    			_ => false
    		}).ToList();
    	}
	}
}
