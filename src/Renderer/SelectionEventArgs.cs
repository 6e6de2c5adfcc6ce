/*
 * Abstract base for selection event arguments, carrying a SelectionStatusChange set at
 * construction and read-only afterwards.
 */
using System;
using Eltador.RendererApi;
namespace Eltador.ViewModels.Renderer
{
    public abstract class SelectionEventArgs : EventArgs
    {
        public SelectionStatusChange StatusChange { get; }

        protected SelectionEventArgs(SelectionStatusChange statusChange)
        {
            StatusChange = statusChange;
        }
    }
}
