/*
 * Pins the exact text of the history exports and the JSON shape of dictionary export files.
 * History records use fixed timestamps so that the expected strings can be compared literally.
 */
using System.Text.Json;
using SelriLio.Data;
using SelriLio.Views;

namespace SelriLio.Tests;

/// <summary>The files the History and Dictionary pages write and read.</summary>
[Collection("DataPaths")]
public sealed class ExportTests
{
    [Fact]
    public void HistoryExportsAsTxtAndAsCsvWithQuotesAndFormulasNeutralised()
    {
        using var store = TestDataRoot.NewDataStore();
        var at = new DateTime(2026, 3, 4, 5, 6, 0);
        store.SaveTranscription(new TranscriptionRecord { Text = "say \"hi\"\nthere", Timestamp = at, DurationSeconds = 2.04, WordCount = 3 });
        store.SaveTranscription(new TranscriptionRecord { Text = "=SUM(A1)", Timestamp = at.AddHours(1), DurationSeconds = 1, WordCount = 1 });

        // TXT export lists records newest first with a blank line between them and keeps the
        // embedded newline.
        Assert.Equal("[2026-03-04 06:06] =SUM(A1)\n\n[2026-03-04 05:06] say \"hi\"\nthere", store.ExportAsTxt());
        // CSV export puts the header first, quotes dates and text, and writes duration with one
        // decimal (2.04 becomes 2.0). Quotes are doubled, the newline becomes a space, and a
        // leading "=" gets an apostrophe so a spreadsheet shows it as text.
        Assert.Equal(
            "Date,Duration,Words,Text\n\"2026-03-04 06:06\",1.0,1,\"'=SUM(A1)\"\n\"2026-03-04 05:06\",2.0,3,\"say \"\"hi\"\" there\"",
            store.ExportAsCsv());
    }

    [Fact]
    public void DictionaryJsonUsesTheTemplateKeysBothWays()
    {
        var json = JsonSerializer.Serialize(new[] { new ExportedReplacement { originalText = "btw", replacementText = "by the way" } });
        // Property names serialise exactly as declared, in camelCase.
        Assert.Equal("[{\"originalText\":\"btw\",\"replacementText\":\"by the way\"}]", json);

        var imported = JsonSerializer.Deserialize<List<ExportedReplacement>>(
            "[{ \"originalText\": \"idk\", \"replacementText\": \"I don't know\" }, { \"replacementText\": \"no original\" }]")!;
        Assert.Equal(("idk", "I don't know"), (imported[0].originalText, imported[0].replacementText));
        // An object without originalText deserialises to an empty string rather than null.
        Assert.Equal("", imported[1].originalText);
    }
}
