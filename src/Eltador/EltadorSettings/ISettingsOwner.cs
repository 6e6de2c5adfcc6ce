/*
 * Lets a settings owner queue trigger actions passed in as delegates.
 */
using System;

namespace Eltador.EltadorSettings;

public interface ISettingsOwner
{
    void QueueTriggers(Action action);
}
