namespace Galrarel.Shared.Services;

/// <summary>
/// Galrarel UI の表示言語。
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
