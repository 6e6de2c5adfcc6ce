/*
 * Lists material entries asynchronously, applies override materials to entries, and can suspend
 * material events per CAD material through a returned IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eltador.Cad.Materials;

namespace Eltador.ViewModels.Materials.Listing;

public interface IMaterialEntryProvider
{
	event EventHandler<MaterialEntryChangeEventArgs> MaterialEntriesChanged;
	event EventHandler<EventArgs>? MaterialEntryCollectionChanged;

	Task<List<MaterialEntry>> GetEntriesAsync();

	Task UpdateMaterialEntryWithOverridesAsync(ICadMaterial cadMaterial, Material materialWithOverrides);

	IDisposable SuspendMaterialEvents(ICadMaterial cadMaterial);
}

/// <summary>
/// The kinds of change an entry can undergo, including a replacement of the icon only.
/// </summary>
public enum MaterialEntryChangeAction
{
	Added,
	Replaced,
	ReplacedIcon,
	Selected,
	Removed
}
