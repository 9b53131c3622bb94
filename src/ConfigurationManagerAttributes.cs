/*
 * Holds per-setting display hints for the BepInEx Configuration Manager screen. An instance
 * travels in a setting's description, and a field left null leaves that aspect of the setting's
 * display to the menu's own default.
 */
using System;
using BepInEx.Configuration;

// The description slot of a Configuration Manager setting can hold extra
// hints: attributes that shape how that one setting is shown in the
// configuration screen.
//
// This is the same set of attributes the Configuration Manager itself
// reads, so config menus built for it interpret this mod's settings properly.
internal sealed class ConfigurationManagerAttributes
{
    public bool? ShowRangeAsPercent;
    public Action<ConfigEntryBase> CustomDrawer;
    public bool? Browsable;
    public string Category;
    public object DefaultValue;
    public bool? HideDefaultButton;
    public bool? HideSettingName;
    public string Description;
    public string DispName;
    public int? Order;
    public bool? ReadOnly;
    public bool? IsAdvanced;
    /// <summary>
    /// ObjToStr and StrToObj convert the setting's value to and from the text shown for editing.
    /// </summary>
    public Func<object, string> ObjToStr;
    public Func<string, object> StrToObj;
}
