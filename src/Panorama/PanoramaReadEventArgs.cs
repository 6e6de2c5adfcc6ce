/*
 * Carries panoramas keyed by file name. Clean is true when the arguments are built from a whole
 * set, as in the initial load, and false when they hold a single updated entry.
 */
using System;
using System.Collections.Generic;

namespace Eltador.ViewModels.Panorama;

public class PanoramaReadEventArgs : EventArgs
{
    public PanoramaReadEventArgs(string file, PanoramaData panorama)
    {
        Panoramas = new Dictionary<string, PanoramaData> { { file, panorama } };
        Clean = false;
    }

    public PanoramaReadEventArgs(IDictionary<string, PanoramaData> panoramas)
    {
        Panoramas = panoramas;
        Clean = true;
    }

    public IDictionary<string, PanoramaData> Panoramas
    {
        get;
        set;
    }

    public bool Clean
    {
        get;
    }
}
