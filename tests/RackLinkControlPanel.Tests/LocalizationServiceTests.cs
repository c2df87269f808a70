/*
 * Checks LocalizationService against the real source tree and a temporary language file. One test
 * scans every .cs file under src/ for literal keys passed to Text or Format. It then asserts that
 * English has each key and that each Format text accepts as many arguments as its call passes.
 * Other tests write lang/zz.ini, which Dispose deletes after every test. The shared collection
 * keeps these tests from running alongside other tests that use the app directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RackLinkControlPanel.Services;
using Xunit;

namespace RackLinkControlPanel.Tests;

[Collection(AppDirectoryCollection.Name)]
public sealed class LocalizationServiceTests : IDisposable
{
    private readonly string testLanguagePath = Path.Combine(AppDirectoryCollection.BaseDir, "lang", "zz.ini");

    public void Dispose()
    {
        File.Delete(testLanguagePath);
    }

    private static string SourceDir()
    {
        // Walks up from the test's base directory until it reaches the folder that holds
        // src/RackLinkControlPanel.csproj.
        var dir = new DirectoryInfo(AppDirectoryCollection.BaseDir);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "RackLinkControlPanel.csproj"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "src");
    }

    // Each Text/Format call with a literal key in src/, with the number of arguments a Format call passes.
    private static IEnumerable<(string File, string Key, int? ArgumentCount)> KeyUses()
    {
        // Group 1 is the method name and group 2 is the key. Only literal keys made of lowercase
        // letters, digits, underscores and dots are found; a key passed through a variable is not.
        var call = new Regex(@"\.(Text|Format)\(\s*""([a-z0-9_.]+)""");
        foreach (string file in Directory.GetFiles(SourceDir(), "*.cs", SearchOption.AllDirectories))
        {
            string code = File.ReadAllText(file);
            foreach (Match match in call.Matches(code))
            {
                yield return (Path.GetFileName(file), match.Groups[2].Value,
                    match.Groups[1].Value == "Format" ? CountArguments(code, match.Index + match.Length) : (int?)null);
            }
            // Any literal "mapping_conflict.input" or "mapping_conflict.output" anywhere in a file
            // also counts as a key use, without an argument count.
            foreach (Match direction in Regex.Matches(code, @"""(mapping_conflict\.(input|output))"""))
                yield return (Path.GetFileName(file), direction.Groups[1].Value, null);
        }
    }

    // Counts the top-level arguments after the key, up to the call's closing parenthesis.
    private static int CountArguments(string code, int position)
    {
        // Starts just after the key's closing quote. String and char literals are skipped along
        // with their backslash escapes, and brackets raise the depth. For example, ", a, f(b, c))"
        // has two commas at depth 0, so the final ')' returns 2.
        int depth = 0, count = 0;
        for (int i = position; i < code.Length; i++)
        {
            char c = code[i];
            if (c == '"' || c == '\'')
            {
                for (i++; code[i] != c; i++) if (code[i] == '\\') i++;
            }
            else if (c == '(' || c == '[' || c == '{') depth++;
            else if (c == ')' || c == ']' || c == '}')
            {
                if (depth-- == 0) return count;
            }
            else if (c == ',' && depth == 0) count++;
        }
        throw new InvalidOperationException("Unclosed Format call.");
    }

    [Fact]
    public void EveryKeyTheCodeUsesHasAnEnglishTextWithTheCallsPlaceholders()
    {
        var english = new LocalizationService();
        var uses = KeyUses().ToList();
        // The lower bound makes the test fail if the scan silently finds almost nothing.
        Assert.True(uses.Count > 150);

        foreach (var (file, key, argumentCount) in uses)
        {
            // Text returns the key itself for a missing key, as the fallback test shows.
            Assert.True(english.Text(key) != key, file + " uses " + key + ", which lang/en.ini lacks");
            if (argumentCount.HasValue)
            {
                // The call passes exactly as many dummy arguments as the source call does, so any
                // exception points to a placeholder that the call cannot fill.
                var error = Record.Exception(() => english.Format(key, Enumerable.Repeat<object>("x", argumentCount.Value).ToArray()));
                Assert.True(error == null, key + " has a placeholder beyond the " + argumentCount + " arguments of its call in " + file);
            }
        }
    }

    [Fact]
    public void ALanguageReplacesOnlyItsOwnKeysAndAnUnknownOneFallsBackToEnglish()
    {
        // The file holds a comment line, a display name, and a single translated key.
        File.WriteAllLines(testLanguagePath, new[] { "; test language", "display=Zedish", "dialog.save=Zave" });
        var localizer = new LocalizationService();

        // The code " ZZ " is trimmed and lowercased to "zz" before the file is looked up.
        localizer.Load(" ZZ ");
        Assert.Equal("zz", localizer.LanguageCode);
        Assert.Equal("Zave", localizer.Text("dialog.save"));
        Assert.Equal("Cancel", localizer.Text("dialog.cancel"));
        Assert.Equal("no.such_key", localizer.Text("no.such_key"));

        // "xx" has no file, so texts revert to English.
        localizer.Load("xx");
        Assert.Equal("Save", localizer.Text("dialog.save"));

        // The assertion requires the lang folder to list exactly English and the test language.
        // ToString gives each language's display name.
        var languages = localizer.LoadLanguages();
        Assert.Equal(new[] { "English", "Zedish" }, languages.Select(item => item.ToString()));
        Assert.Equal(new[] { "en", "zz" }, languages.Select(item => item.Code));
    }

    [Fact]
    public void LanguageCodesAreNormalized()
    {
        // Codes are trimmed and lowercased, and characters such as '!' are dropped. Hyphens and
        // underscores are kept, and whitespace-only input gives an empty code.
        Assert.Equal("pt-br", LocalizationService.NormalizeLanguageCode(" Pt-BR! "));
        Assert.Equal("de_ch", LocalizationService.NormalizeLanguageCode("de_CH"));
        Assert.Equal("", LocalizationService.NormalizeLanguageCode("  "));
    }
}
