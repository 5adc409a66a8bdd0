/*
 * Declares the three theme choices: System, Light and Dark.
 */
using System.Text.Json;

namespace WelneRix.Services;

public enum ThemeMode
{
    System,
    Light,
    Dark,
}
