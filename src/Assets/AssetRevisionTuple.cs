/*
 * Identifies one revision of an asset by its identifier and revision number.
 */
using System;

namespace Eltador.ViewModels.Assets;

public class AssetRevisionTuple
{
    public Guid Identifier { get; set; }
    public int Revision { get; set; }
}
