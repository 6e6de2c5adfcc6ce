/*
 * Light shapes numbered from 1, so the zero default value names no member.
 */
namespace Eltador.ViewModels.LightManagement;

public enum LightShape
{
	Point = 1,
	Line = 2,
	Rect = 3,
	Circle = 4
}
