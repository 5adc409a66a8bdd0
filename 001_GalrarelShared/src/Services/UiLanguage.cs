namespace Galrarel.Shared.Services;

/// <summary>
/// The display language of the Galrarel UI.
/// </summary>
public enum UiLanguage
{
    En,
    Ja,
    Ko,
    ZhHans,
    ZhHant,
    Fr,
    De,
    It,
    Es
}
