/*
 * Compares site context materials by their runtime type and by the fixed display color assigned to
 * that type, so materials can be grouped by color. ColorOf maps each of five known material types
 * to one of three colors and throws for any other type.
 */
using System;
using System.Collections.Generic;
using Eltador.SiteContext.DataTypes;
using SkiaSharp;

namespace Eltador.ViewModels.SiteContext
{
    public sealed class MaterialColorComparer : IEqualityComparer<SiteContextMaterial>
    {
        private static readonly SKColor DefaultWallColor = SKColor.Parse("#8b8b8b");
        private static readonly SKColor StreetColor = SKColor.Parse("#303030");
        private static readonly SKColor GroundColor = SKColor.Parse("#606060");

        public static MaterialColorComparer Instance { get; } = new();
        
        public bool Equals(SiteContextMaterial? x, SiteContextMaterial? y)
        {
            // Because colors are fixed per type, two materials of the same type are always equal;
            // wall and landmark materials share a color but still differ by type.
            return x!.GetType() == y!.GetType() && ColorOf(x) == ColorOf(y);
        }

        public int GetHashCode(SiteContextMaterial material)
        {
            // The hash uses only the color, which stays consistent with Equals because equal
            // materials always share a color.
            return ColorOf(material!).GetHashCode();
        }

        public static SKColor ColorOf(SiteContextMaterial material)
        {
            return material switch
            {
                SiteContextWallMaterial => DefaultWallColor,
                SiteContextLandmarkMaterial => DefaultWallColor,
                SiteContextStreetMaterial => StreetColor,
                SiteContextGroundMaterial => GroundColor,
                SiteContextHiddenGroundMaterial => GroundColor,
                _ => throw new ArgumentException("Material type not recognised.", nameof(material))
            };
        }
    }
}
