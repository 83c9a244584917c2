/*
 * Delegate type for handlers that receive one MetaSetting.
 */
namespace MetaUI {
    public delegate void SettingChangedHandler(MetaSetting setting);
}
