using Eltador.RendererApi;

namespace Eltador.EltadorSettings;

/// <summary>
/// <para>This class is intended to validate whether the selected sky file is valid. A valid sky file must conform to a specific format having 6 images in 2x3 grid. This validation
/// also check the dimension of the sky file. If any of the condition fails, the sky file is considered invalid.</para>
/// <para>Often user face problem with invalid sky files, and it takes a lot of time to debug and figure out the issue, so the idea is to completely validate the sky file while
/// selecting (which is basically reading the EltadorSettings file). And also inform the user about it.</para>
/// </summary>
public class SkyboxValidator
{
    private readonly IEltadorInstance _instance;

    public SkyboxValidator(IEltadorInstance instance)
    {
        _instance = instance;
    }

    public bool ValidateSkyboxFile(string skyboxFile)
    {
        // A null or empty path is invalid without opening an API scope.
        if (string.IsNullOrEmpty(skyboxFile))
        {
            return false;
        }

        // The scope is disposed when the method returns, also when validation throws.
        using var scope = _instance.BeginApiScope();
        return scope.GetUtilitiesApi().ValidateSkyboxFile(skyboxFile);
    }
}
