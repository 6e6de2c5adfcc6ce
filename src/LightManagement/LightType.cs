/*
 * Light kinds with explicit numbers; None is 0, so it is the default value.
 */
namespace Eltador.ViewModels.LightManagement;

public enum LightType
{
	None = 0,
	Point = 1,
	Spot = 2,
	IES = 3,
	Linear = 4,
	Rectangular = 5,
	Disk = 6,
	Complex = 7,
	SelfIlluminating = 8,
	Ambient = 9
}
