using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>
/// Selects the locale stored in the player's preferences, English by default.
/// </summary>
public class LocaleSelector : MonoBehaviour
{
    private const string LocaleKey = "locale";

    public void LoadLocale()
    {
        LocalizationSettings.SelectedLocale = Locale.CreateLocale(PlayerPrefs.GetString(LocaleKey, "en"));
        Debug.Log("Locale: " + LocalizationSettings.SelectedLocale.Identifier);
    }
}
