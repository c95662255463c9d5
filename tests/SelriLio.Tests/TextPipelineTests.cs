/*
 * Covers cleanup after transcription: TranscriptionPipeline with and without a DataStore,
 * FillerWordManager, and the static TranscriptionOutputFilter steps. Those steps handle whole
 * voice commands, prompt and music readback, numbered lists and emoji names. Pipeline tests check
 * both the returned text and LastResultWasVoiceCommand, while the filter tests call each step on
 * its own.
 */
using SelriLio.Data;
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class TextPipelineTests
{
    [Fact]
    public void PipelineDropsFillersAndAppliesTheDictionaryAndShortcuts()
    {
        using var store = TestDataRoot.NewDataStore();
        store.SaveReplacement(new WordReplacement { Original = "cube ernest", Replacement = "Kubernetes" });
        store.SaveReplacement(new WordReplacement { Original = "insert my email", Replacement = "me@example.com", Source = "shortcut" });
        var pipeline = new TranscriptionPipeline(store);

        Assert.Equal("so the meeting is at three", pipeline.Process("um so the meeting is uh at three"));
        // Dictionary and shortcut matches ignore case, and the punctuation around the replaced
        // words is kept.
        Assert.Equal("Deploy Kubernetes, then write to me@example.com.", pipeline.Process("Deploy cube Ernest, then write to Insert my email."));
        Assert.False(pipeline.LastResultWasVoiceCommand);
    }

    [Theory]
    [InlineData("New line.", "\n", true)]
    [InlineData("Period.", ".", true)]
    [InlineData("[Music]", "", false)]
    [InlineData("♪ Thank you for watching ♪", "", false)]
    [InlineData("Use short, concise sentences.", "", false)]
    [InlineData("Uh.", "", false)]
    public void PipelineResolvesCommandsAndDropsWhatWasNotSaid(string raw, string expected, bool command)
    {
        // The pipeline runs without a store. The prompt is set so that the case repeating it can
        // show that readback is dropped rather than typed.
        var pipeline = new TranscriptionPipeline { TranscriptionPrompt = "Use short, concise sentences." };
        Assert.Equal(expected, pipeline.Process(raw));
        Assert.Equal(command, pipeline.LastResultWasVoiceCommand);
    }

    /// <summary>
    /// Traced: a filler goes together with the commas that set it off. The word after it is
    /// capitalised at a sentence start. Words that merely contain a filler, such as Uh-oh and err,
    /// stay.
    /// </summary>
    [Theory]
    [InlineData("um so the meeting is uh at three", "so the meeting is at three")]
    [InlineData("Um, so the meeting is, uh, at three, um.", "So the meeting is at three.")]
    [InlineData("It's late. Uh, erm, see you.", "It's late. See you.")]
    [InlineData("Uh-oh, the summer sale.", "Uh-oh, the summer sale.")]
    [InlineData("To err is human, er, mostly.", "To err is human mostly.")]
    public void FillerWordsAreRemovedCleanly(string input, string expected) =>
        Assert.Equal(expected, new FillerWordManager().RemoveFillerWords(input));

    [Fact]
    public void FillerRemovalCanBeTurnedOff() =>
        Assert.Equal("um hi", new FillerWordManager { IsEnabled = false }.RemoveFillerWords("um hi"));

    [Theory]
    [InlineData("Period.", ".")]
    [InlineData(" new line", "\n")]
    [InlineData("New paragraph!", "\n\n")]
    [InlineData("Question mark", "?")]
    public void WholeDictatedCommandBecomesItsMark(string input, string expected)
    {
        Assert.True(TranscriptionOutputFilter.TryGetWholeVoiceCommand(input, out var command));
        Assert.Equal(expected, command);
    }

    [Fact]
    public void CommandWordInsideASentenceIsNotACommand() =>
        Assert.False(TranscriptionOutputFilter.TryGetWholeVoiceCommand("The period ended.", out _));

    /// <summary>
    /// Every case gets the same prompt and vocabulary. A prompt sentence before speech, a bare
    /// vocabulary list with or without its label, and bracketed or note-marked music are removed. A
    /// vocabulary word in ordinary speech, parenthesised speech and the whole input "No filler."
    /// are kept.
    /// </summary>
    [Theory]
    [InlineData("♪ la la la ♪ Hello there.", "Hello there.")]
    [InlineData("(upbeat music) Send it now.", "Send it now.")]
    [InlineData("Use short, concise sentences. Send the report.", "Send the report.")]
    [InlineData("Vocabulary: Kubernetes, gRPC.", "")]
    [InlineData("Kubernetes, gRPC.", "")]
    [InlineData("Deploy Kubernetes today.", "Deploy Kubernetes today.")]
    [InlineData("Vocabulary homework [Music] is due (mostly for music).", "Vocabulary homework is due (mostly for music).")]
    [InlineData("No filler.", "No filler.")]
    public void FilterDropsReadbackAndMusic(string input, string expected) =>
        Assert.Equal(expected, TranscriptionOutputFilter.Filter(
            input, false, null, "Use short, concise sentences. No filler.", ["Kubernetes", "gRPC"]));

    /// <summary>
    /// With the second argument true, even a one-word fragment of the prompt is dropped.
    /// </summary>
    [Fact]
    public void ShortClipDropsEvenAOneWordPromptFragment() =>
        Assert.Equal("", TranscriptionOutputFilter.Filter("Sentences.", true, null, "Use short sentences.", null));

    /// <summary>
    /// Spoken or digit item numbers become capitalised numbered lines, and text before the first
    /// item stays as a heading line. A lone "number one" inside a sentence is left alone.
    /// </summary>
    [Theory]
    [InlineData("Groceries: number one, milk. Number two, eggs.", "Groceries:\n1. Milk.\n2. Eggs.")]
    [InlineData("number 1 milk number 2 eggs, number 3 bread", "1. Milk\n2. Eggs\n3. Bread")]
    [InlineData("It is our number one priority.", "It is our number one priority.")]
    public void SpokenNumberedListBecomesLines(string input, string expected) =>
        Assert.Equal(expected, TranscriptionOutputFilter.FormatNumberedList(input));

    [Fact]
    public void DictatedEmojiNamesBecomeEmoji() =>
        Assert.Equal("Great job 👍 see you 😊", TranscriptionOutputFilter.ApplyEmojiCommands("Great job thumbs up emoji see you smiley face emoji"));
}
