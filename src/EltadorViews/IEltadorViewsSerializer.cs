/*
 * Converts view data to a string and reads it back.
 */
namespace Eltador.ViewModels.EltadorViews;

public interface IEltadorViewsSerializer
{
    string Serialize(EltadorViewData viewData);

    EltadorViewData Deserialize(string data);
}
