/*
 * Event data carrying the file name of a deleted panorama.
 */
using System;

namespace Eltador.ViewModels.Panorama
{
    public class PanoramaDeletedEventArgs : EventArgs
    {
        public PanoramaDeletedEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
