using System;
using System.Diagnostics;
using System.Reflection;

namespace Galrarel.Shared.About;

/// <summary>
/// Reads the strings that make up the About dialog.
/// </summary>
public static class AboutContent
{
    public const string AuthorUrl = "https://sample-creator.example/";
    public const string BrandName = "Galrarel";
    public const string FallbackTagline =
        "Edit images quickly, exactly the way you want.";
    public const string FallbackCopyright = "Copyright (c) 2026 Sample Author";
    public const string FallbackNote =
        "This is a personal project and is not affiliated with the company.";
    public const string CreatedBySuffix = " | Sample Corporation";

    public sealed record Data(
        string Product, string Version, string Tagline, string Copyright, string Note);

    public static Data Load()
        => Load(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());

    // Under DLL unit tests the entry assembly is testhost, so the assembly is a parameter that
    // lets a test check how Load puts the data together (the fallbacks).
    public static Data Load(Assembly entry)
    {
        FileVersionInfo? info = TryVersionInfo();

        return new Data(
            EntryProductName(entry, info),
            GetVersionString(info, entry),
            FirstNonEmpty(
                entry.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description,
                info?.Comments,
                FallbackTagline),
            FirstNonEmpty(info?.LegalCopyright, FallbackCopyright),
            FallbackNote);
    }

    // The entry EXE is always the program itself, so AssemblyName comes first, and ProductName
    // only when it is missing.
    public static string EntryProductName(Assembly entry, FileVersionInfo? info = null)
    {
        string assemblyName = entry.GetName().Name ?? "";

        if (!string.IsNullOrWhiteSpace(assemblyName))
        {
            return assemblyName;
        }

        // Version data is read only when the assembly name is blank, avoiding file access in the
        // common case.
        info ??= TryVersionInfo();

        return FirstNonEmpty(info?.ProductName, BrandName);
    }

    // ProductVersion may carry a commit hash after '+', so only the part before it is used.
    // When it is missing, FileVersion and then AssemblyVersion are used.
    public static string GetVersionString(
        FileVersionInfo? info,
        Assembly entry)
    {
        // Only the part before the first '+' is kept, so "1.4.2+abc123" yields "1.4.2"; an empty
        // ProductVersion gives "" and falls through to FileVersion.
        string? fromProduct = info?.ProductVersion?.Split('+')[0];

        return FirstNonEmpty(
            fromProduct,
            info?.FileVersion,
            entry.GetName().Version?.ToString(3),
            "0.1.0");
    }

    public static FileVersionInfo? TryVersionInfo()
    {
        // Any failure reading the executable's version data yields null so callers fall back to
        // defaults instead of throwing.
        try
        {
            string? processPath = Environment.ProcessPath;

            // ProcessPath can be null or empty for some hosts, and GetVersionInfo would reject it.
            if (string.IsNullOrEmpty(processPath))
            {
                return null;
            }

            return FileVersionInfo.GetVersionInfo(processPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whitespace-only values are skipped and the first usable one is returned trimmed; with no
    /// usable value the result is "".
    /// </summary>
    public static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }
}
