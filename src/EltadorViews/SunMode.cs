/*
 * Serializable sun positioning mode, either date-based or vector-based.
 */
using System;

namespace Eltador.ViewModels.EltadorViews;

[Serializable]
public enum SunMode
{
    DATE,
    VECTOR
}
