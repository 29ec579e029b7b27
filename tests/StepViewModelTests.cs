/*
 * Checks that each step editor, created by StepFactory for a StepKind and set the way the UI
 * would, yields a Step that RenameEngine applies to photo 1.jpg with the expected result. It also
 * checks that Sequence and Date editors survive a JSON round trip of their underlying RenameStep.
 * They must be wrapped back into their own editor types with the same settings.
 */
using System.Text.Json;
using RenameFine.App.ViewModels;
using RenameFine.App.ViewModels.Steps;
using RenameFine.Core.Engine;
using RenameFine.Core.Steps;

namespace RenameFine.Tests;

public sealed class StepViewModelTests
{
    /// <summary>
    /// Runs a single step over the one item photo 1.jpg, made by RenameEngineTests.Item, and
    /// returns its new name.
    /// </summary>
    private static string Rename(StepViewModel step) =>
        new RenameEngine().Build([RenameEngineTests.Item("photo 1.jpg")], [step.Step]).Entries[0].NewName;

    private static T Create<T>(StepKind kind, Action<T> set)
        where T : StepViewModel
    {
        // IsType fails the test if the factory returns a different editor type for the kind.
        var step = Assert.IsType<T>(StepFactory.Create(kind));
        set(step);
        return step;
    }

    [Fact]
    public void EachKind_AsTheUiBuildsIt_RenamesThroughTheEngine()
    {
        Assert.Equal("pic 1.jpg", Rename(Create<ReplaceStepViewModel>(StepKind.Replace, step => (step.Find, step.ReplaceWith) = ("photo", "pic"))));
        Assert.Equal("trip_0001.jpg", Rename(Create<SequenceStepViewModel>(StepKind.Sequence, step => (step.Shape, step.Word, step.Digits) = (SequenceShape.WordThenNumber, "trip", 4))));
        Assert.Equal("photo 1-x.jpg", Rename(Create<TemplateStepViewModel>(StepKind.NewName, step => step.Template = "{name}-x")));
        Assert.Equal("photo 1_2012-09-17.jpg", Rename(Create<DateStepViewModel>(StepKind.DateTime, step => (step.Format, step.Position) = (DateFormat.Hyphenated, TextPosition.After))));
        Assert.Equal("new_photo 1.jpg", Rename(Create<InsertTextStepViewModel>(StepKind.Insert, step => step.Text = "new_")));
        // Deleting 6 characters from photo 1 leaves 1, and the extension is untouched.
        Assert.Equal("1.jpg", Rename(Create<DeleteTextStepViewModel>(StepKind.Delete, step => step.Length = 6)));
        Assert.Equal("PHOTO 1.JPG", Rename(Create<CaseStepViewModel>(StepKind.Case, step => (step.Mode, step.Target) = (CaseMode.Upper, NameTarget.Whole))));
        // Only the digit is widened; the letters and the space stay as they were.
        Assert.Equal("photo １.jpg", Rename(Create<WidthStepViewModel>(StepKind.Width, step => step.Digit = CharWidth.Full)));
        Assert.Equal("photo 1.jpeg", Rename(Create<ExtensionStepViewModel>(StepKind.Extension, step => step.Text = "jpeg")));
    }

    /// <summary>
    /// Serializes the editor's Step as the base RenameStep and reads it back, so Wrap must pick the
    /// editor from what survives the JSON.
    /// </summary>
    private static StepViewModel SavedAndWrapped(StepViewModel step) =>
        StepFactory.Wrap(JsonSerializer.Deserialize<RenameStep>(JsonSerializer.Serialize(step.Step))!);

    [Fact]
    public void SequenceAndDateSteps_ReopenAsTheSameEditor_WithTheSameSettings()
    {
        // The word contains {1}, which the round trip must keep as plain text.
        var sequence = Assert.IsType<SequenceStepViewModel>(SavedAndWrapped(
            Create<SequenceStepViewModel>(StepKind.Sequence, step => (step.Shape, step.Word, step.Digits) = (SequenceShape.WordThenNumber, "旅行{1}", 4))));
        Assert.Equal((SequenceShape.WordThenNumber, "旅行{1}", 4), (sequence.Shape, sequence.Word, sequence.Digits));

        var date = Assert.IsType<DateStepViewModel>(SavedAndWrapped(
            Create<DateStepViewModel>(StepKind.DateTime, step => (step.Source, step.Format, step.Position) = (DateSource.Taken, DateFormat.WithTime, TextPosition.After))));
        Assert.Equal((DateSource.Taken, DateFormat.WithTime, TextPosition.After), (date.Source, date.Format, date.Position));

        // 形の合わない文字追加は、ふつうの文字追加として開く。
        Assert.IsType<InsertTextStepViewModel>(StepFactory.Wrap(new InsertTextStep { Text = "{mdate:yyyyMMdd}_", Offset = 2 }));
    }
}
