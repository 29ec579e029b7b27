/*
 * Covers the JSON-backed stores: PresetStore saving, loading, validating and deleting named
 * presets in a folder. It also covers FolderMemoryStore remembering steps and their ticks per
 * folder path, and JsonFile.TryRead returning null for bad input. EveryKind sets one step of each
 * kind away from its defaults, so comparing serialized JSON shows whether any setting is lost.
 */
using System.Text.Json;
using RenameFine.Core.Engine;
using RenameFine.Core.Steps;

namespace RenameFine.Tests;

public sealed class StoreTests
{
    /// <summary>どの種類も既定とは違う設定にしたステップ。</summary>
    private static RenameStep[] EveryKind() =>
    [
        new ReplaceStep { Find = "a", ReplaceWith = "b", UseRegex = true, CaseSensitive = true, ReplaceAll = false, Target = NameTarget.Whole, IsEnabled = false },
        new TemplateStep { Template = "{name}_{n:00}", Start = 3, Increment = 2, Style = SequenceStyle.Plain, ResetPerFolder = true },
        new InsertTextStep { Text = "日本", Position = TextPosition.After, Offset = 2, Target = NameTarget.Extension },
        new DeleteTextStep { Position = TextPosition.After, Offset = 1, Length = 4, Target = NameTarget.Whole },
        new CaseStep { Mode = CaseMode.Title, ExceptWords = ["USB", "PC"], Target = NameTarget.Extension },
        new WidthStep { Katakana = CharWidth.Full, Latin = CharWidth.Half, Digit = CharWidth.Full, Symbol = CharWidth.Half, Target = NameTarget.Whole },
        new ExtensionStep { Mode = ExtensionMode.Append, Text = "bak" },
    ];

    /// <summary>
    /// Steps are compared by their serialized JSON, so every property takes part in the comparison.
    /// </summary>
    private static string Json(IEnumerable<RenameStep> steps) => JsonSerializer.Serialize(steps.ToList());

    [Fact]
    public void Presets_ComeBackEqual_ReplacedIgnoringCase_AndDeleted()
    {
        using var folder = new TestFolder();
        var steps = EveryKind();
        // Each Save uses a new store so the later load reads from disk; Abc replaces abc because
        // names match ignoring case, and the later casing is kept.
        new PresetStore(folder.Path).Save(new("abc", steps));
        new PresetStore(folder.Path).Save(new("Abc", steps));
        new PresetStore(folder.Path).Save(new("other", []));

        var store = new PresetStore(folder.Path);
        var presets = store.LoadAll();
        Assert.Equal(["Abc", "other"], presets.Select(preset => preset.Name));
        Assert.Equal(Json(steps), Json(presets[0].Steps));

        // A file that is not valid JSON is skipped, so the count stays at 2.
        File.WriteAllText(folder.Combine("broken.json"), "{");
        Assert.Equal(2, store.LoadAll().Count);

        // Delete also ignores case, and it returns false once nothing matches.
        Assert.True(store.Delete("ABC"));
        Assert.False(store.Delete("ABC"));
        Assert.Equal(["other"], store.LoadAll().Select(preset => preset.Name));
    }

    [Fact]
    public void PresetNames_RefuseEmptyForbiddenAndTooLongNames()
    {
        // ValidateName returns null for an acceptable name and a message otherwise: whitespace
        // only, a ? character and 300 characters are refused.
        Assert.NotNull(PresetStore.ValidateName(" "));
        Assert.NotNull(PresetStore.ValidateName("a?b"));
        Assert.NotNull(PresetStore.ValidateName(new string('a', 300)));
        Assert.Null(PresetStore.ValidateName("写真 整理"));
    }

    [Fact]
    public void FolderMemory_KeepsTheTicksPassedIn_PerFolder()
    {
        using var folder = new TestFolder();
        var steps = EveryKind();
        steps[1].IsEnabled = false;
        // The ticks array, not each step's IsEnabled, is what gets remembered: steps 0 and 1 are
        // disabled yet stored as on, and step 2 is stored as off.
        new FolderMemoryStore(folder.Combine("folders.json")).Save(@"C:\Photos", steps, [true, true, false, true, true, true, true]);

        var store = new FolderMemoryStore(folder.Combine("folders.json"));
        // Folder lookup ignores case, so c:\photos finds the entry saved for C:\Photos.
        var remembered = store.Load(@"c:\photos");
        Assert.NotNull(remembered);
        Assert.Equal([true, true, false, true, true, true, true], remembered.Select(step => step.IsEnabled));
        // Save leaves the caller's steps unchanged.
        Assert.False(steps[1].IsEnabled);
        Assert.False(steps[0].IsEnabled);
        Assert.Equal("{name}_{n:00}", ((TemplateStep)remembered[1]).Template);
        Assert.Null(store.Load(@"C:\Other"));
    }

    [Fact]
    public void JsonFile_GivesNullForABrokenOrMissingFile()
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder.Combine("broken.json"), "{ \"Name\": ");
        // Both a truncated file and a missing one give null instead of throwing.
        Assert.Null(JsonFile.TryRead<RenamePreset>(folder.Combine("broken.json")));
        Assert.Null(JsonFile.TryRead<RenamePreset>(folder.Combine("missing.json")));
    }
}
