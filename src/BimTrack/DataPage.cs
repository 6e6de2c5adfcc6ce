/*
 * Holds one immutable page of results: its items, the offset of the first item, and the address of
 * the following page, all set once in the constructor.
 */
using System;

namespace Eltador.ViewModels.BimTrack
{
    public class DataPage<T>
    {
        public T[] Items { get; }
        public int Offset { get; }
        public Uri NextPage { get; }

        public DataPage(T[] items, int offset, Uri nextPage)
        {
            Items = items;
            Offset = offset;
            NextPage = nextPage;
        }
    }
}
