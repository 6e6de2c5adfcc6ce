namespace Eltador.EltadorSettings.Setting;

// Settings stored with a CAD document (its embedded settings) or in the per-document local
// collaboration store, not in the user profile or the visual presets.

public class CollaborationIssuesSource() : SingleValueObject<global::Eltador.ViewModels.Collaboration.CollaborationIssuesSource>(default);
public class CollaborationLocalSettingsGuid() : SingleValueObject<Guid>(Guid.Empty);
public class CollaborationUsername() : SingleValueObject<string>(global::System.Environment.UserName);
public class BimTrackProjectId() : SingleValueObject<global::Eltador.ViewModels.BimTrack.BimTrackProjectId>(default);
