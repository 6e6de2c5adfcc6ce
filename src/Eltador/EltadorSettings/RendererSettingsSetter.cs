/*
 * Binds an Eltador instance to a renderer settings object, so callers pass only a setting name and
 * a value. Both methods forward to IRendererSettings.Set with the stored instance.
 */
using Eltador.RendererApi;

namespace Eltador.EltadorSettings
{
    public class RendererSettingsSetter
    {
        private IEltadorInstance _instance;
        private IRendererSettings _rendererSettings;

        public RendererSettingsSetter(IEltadorInstance _instance, IRendererSettings _rendererSettings)
        {
            this._instance = _instance;
            this._rendererSettings = _rendererSettings;
        }

        /// <summary>
        /// Passes the whole setting object as the value argument, not its inner value.
        /// </summary>
        public void SetFromSetting<TSetting>(string rendererSetting, TSetting setting) where TSetting : ISingleValueObject
        {
            _rendererSettings.Set(_instance, rendererSetting, setting);
        }

        public void Set(string rendererSetting, object settingValue)
        {
            _rendererSettings.Set(_instance, rendererSetting, settingValue);
        }
    }
}
