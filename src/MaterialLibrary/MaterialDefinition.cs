/*
 * Holds a material's identifier, revision, display name, language and thumbnail bytes, cached
 * locally as JSON.
 */
using System;
using System.Globalization;

namespace Eltador.ViewModels.MaterialLibrary
{
    public class MaterialDefinition
    {
        public Guid Id { get; set; }

        public int Revision { get; set; }

        public string Name { get; set; }

        public CultureInfo Language { get; set; }

        public byte[] Thumbnail { get; set; }
    }
}
