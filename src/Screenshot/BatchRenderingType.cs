/*
 * Output kinds for batch rendering: images, or mono or stereo panoramas.
 */
namespace Eltador.ViewModels.Screenshot
{
    public enum BatchRenderingType
    {
        Images,
        MonoPanoramas,
        StereoPanoramas
    }
}
