/*
 * Light distribution kinds numbered from 1, so the zero default value names no member.
 */
namespace Eltador.ViewModels.LightManagement;

public enum LightDistribution
{
	Spherical = 1,
	Hemispherical = 2,
	Spot = 3,
	PhotometricWeb = 4
}
