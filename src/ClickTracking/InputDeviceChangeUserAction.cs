/*
 * Records an input device change for click tracking, serializing the device that was passed in.
 */
using Eltador.RendererApi;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class InputDeviceChangeUserAction(EltadorInputDevice device) : UserAction
{
    public override UserActionType ActionType => UserActionType.InputDeviceChange;

    [DataMember]
    public EltadorInputDevice Device { get; private set; } = device;
}
