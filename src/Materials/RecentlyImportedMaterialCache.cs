/*
 * Keeps a list of recently imported material ids and raises CacheChanged when ids are added.
 * UpdateCache swaps the first cached id whose native CAD material has the entry's name, compared
 * ordinally, for the entry's own id.
 */
namespace Eltador.ViewModels.Materials
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using Eltador.Cad.Materials;
	using Eltador.ViewModels.Materials.Listing;

	/// <summary>
	/// Class simulating an observable collection with some "tweaked" behaviour.
	/// </summary>
	[SuppressMessage(
		"CodeQuality",
		"IDE0079:Remove unnecessary suppression",
		Justification = "Suppression required for static analysis.")]
	[SuppressMessage(
		"Major Bug",
		"S3453:Classes should not have only \"private\" constructors",
		Justification = "Suppression required for static analysis.")]
	public class RecentlyImportedMaterialCache
	{
		private List<MaterialEntryId> _importedMaterialsCache = new();

		public event EventHandler? CacheChanged;

		public void AddToCache(IEnumerable<MaterialEntryId> importedMaterials)
		{
			if (importedMaterials.Any())
			{
				// A new list is built on each add, duplicates included, and the event fires only
				// for a non-empty input.
				_importedMaterialsCache = _importedMaterialsCache.Concat(importedMaterials).ToList();
				CacheChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public void RemoveFromCache(MaterialEntryId materialId)
		{
			// Removes the first matching id and raises no CacheChanged.
			_ = _importedMaterialsCache.Remove(materialId);
		}

		public bool Contains(MaterialEntryId materialId) => _importedMaterialsCache.Contains(materialId);

		public bool UpdateCache(MaterialEntry entry)
		{
			foreach (var materialId in _importedMaterialsCache)
			{
				if (materialId.GetNativeId() is not ICadMaterial cadMaterial)
				{
					continue;
				}

				if (!string.Equals(cadMaterial.Name, entry.Name, StringComparison.Ordinal))
				{
					continue;
				}

				// The list changes only immediately before returning, so the loop never resumes
				// after a change.
				_importedMaterialsCache.Remove(materialId);
				_importedMaterialsCache.Add(entry.Id);
				return true;
			}

			return false;
		}
	}
}
