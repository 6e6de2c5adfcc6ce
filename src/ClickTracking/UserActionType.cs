using System;

namespace Eltador.ViewModels.ClickTracking;

/// <summary>
///     Type of user interactions that are recorded.
/// </summary>
public enum UserActionType
{
    /// <summary>
    /// Categories of recorded user interactions; collaboration entries cover mode, issue creation
    /// and source changes.
    /// </summary>
    Click,
    Window,
    Setting,
    Hotkey,
    Command,
    Startup,
    Export,
    AssetPlacement,
    MaterialLibraryImport,
    InputDeviceChange,
    Account,
    CollaborationMode,
    CollaborationIssueCreated,
    CollaborationSourceChanged
}
