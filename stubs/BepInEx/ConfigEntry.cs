// Stand-in for BepInEx's config entries: ConfigEntryBase and the typed ConfigEntry<T> whose Value setter raises SettingChanged and saves.
using System;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, string description)
    {
        ConfigFile = configFile;
        Section = section;
        Key = key;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public string Section { get; }
    public string Key { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public string Description { get; }

    public abstract object BoxedValue { get; set; }

    /// <summary>Raised after the value changed; the sender is the entry.</summary>
    public event EventHandler SettingChanged;

    public string GetSerializedValue() => ConfigConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value) => BoxedValue = ConfigConverter.ConvertToValue(value, SettingType);

    protected void OnSettingChanged()
    {
        SettingChanged?.Invoke(this, EventArgs.Empty);
        if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
        : base(configFile, section, key, typeof(T), defaultValue, description) => value = defaultValue;

    public T Value
    {
        get => value;
        set
        {
            // BepInEx first clamps the new value to the entry's acceptable values; this stub has
            // none, so it compares and stores the value as given.
            if (Equals(this.value, value)) return;
            this.value = value;
            OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
