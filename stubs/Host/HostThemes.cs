// Stand-in for the renderer's host program: the colours of its UI theme for hovered and selected assets and site-context items (IAssetsTheme, ISiteContextTheme).
using Eltador.RendererApi;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.SiteContext;
using GlmSharp;

namespace Eltador.Host;

/// <summary>The theme's highlight colours (RGBA, 0..1); each effect is made from the colour the host gives.</summary>
public sealed class HostThemeColors
{
    public vec4 Hover { get; init; } = new vec4(0.35f, 0.65f, 1.0f, 0.35f);
    public vec4 HoverReadonly { get; init; } = new vec4(0.6f, 0.6f, 0.6f, 0.35f);
    public vec4 Selected { get; init; } = new vec4(0.1f, 0.45f, 1.0f, 0.5f);
    public vec4 HoverSelected { get; init; } = new vec4(0.25f, 0.55f, 1.0f, 0.6f);
}

public sealed class HostAssetsTheme : IAssetsTheme
{
    public HostAssetsTheme(HostThemeColors colors)
    {
        HoverEffectDefault = new ColorEffect(colors.Hover);
        HoverEffectReadonly = new ColorEffect(colors.HoverReadonly);
        HoverEffectSelected = new ColorEffect(colors.HoverSelected);
        SelectedEffect = new ColorEffect(colors.Selected);
    }

    public ColorEffect HoverEffectDefault { get; }
    public ColorEffect HoverEffectReadonly { get; }
    public ColorEffect HoverEffectSelected { get; }
    public ColorEffect SelectedEffect { get; }
}

public sealed class HostSiteContextTheme : ISiteContextTheme
{
    public HostSiteContextTheme(HostThemeColors colors)
    {
        HoverEffect = new ColorEffect(colors.Hover);
        HoverSelectedEffect = new ColorEffect(colors.HoverSelected);
        SelectedEffect = new ColorEffect(colors.Selected);
    }

    public ColorEffect HoverEffect { get; }
    public ColorEffect HoverSelectedEffect { get; }
    public ColorEffect SelectedEffect { get; }
}
