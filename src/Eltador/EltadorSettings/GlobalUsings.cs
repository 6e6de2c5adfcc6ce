// The settings catalogue is named as Setting.X throughout the project.
global using Setting = Eltador.EltadorSettings.Setting;
