/*
 * Applies renderer settings, limited to a group given as setting types.
 */
using System;
using System.Collections.Generic;

namespace Eltador.EltadorSettings
{
    public interface IRendererSettingsUpdater
    {
        void ApplySettings(ISet<Type> settingGroup);
    }
}
