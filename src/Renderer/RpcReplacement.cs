/*
 * Result of an RPC lookup: the model name, an optional asset identifier and placement flags;
 * ToString shows the name.
 */
using System;

namespace Eltador.ViewModels.Renderer;

public class RpcReplacement
{
    public Guid Identifier { get; set; } = Guid.Empty;

    public string Name { get; set; } = "";

    public bool FitAabb { get; set; }

    public bool RandomRotation { get; set; }

    public override string ToString()
    {
        return Name;
    }
}
