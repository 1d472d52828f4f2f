using System.Text.Json;
using System.Text.Json.Nodes;
using Dalvidex.Core.Content;

namespace Dalvidex.Tests.Core;

public class ContentHotfixTableTests
{
    private const string Table = """
        {
          "schema": 1,
          "programs": {
            "game-a": {
              "fill": { "meta": { "title": "Game A", "year": 1999 } },
              "replace": [
                { "path": "blocks.0.x", "was": 10, "now": 12 },
                { "path": "blocks.0.y", "was": 99, "now": 1 },
                { "path": "blocks.4.x", "was": 10, "now": 1 }
              ]
            }
          }
        }
        """;

    [Fact]
    public void Apply_FillsAbsentKeysAndReplacesOnlyValuesThatStillMatch()
    {
        var table = ContentHotfixTable.Parse(Table);
        var document = JsonNode.Parse("""{ "meta": { "year": 2001 }, "blocks": [ { "x": 10, "y": 5 } ] }""")!.AsObject();

        var result = table.Apply(document, ContentHotfixKind.Program, " GAME-A ");

        Assert.Equal(2, result.Applied);
        Assert.Equal(12, result.Fingerprint!.Length);
        Assert.Equal("Game A", (string?)document["meta"]!["title"]);
        Assert.Equal(2001, (int)document["meta"]!["year"]!);
        Assert.Equal(12, (int)document["blocks"]![0]!["x"]!);
        Assert.Equal(5, (int)document["blocks"]![0]!["y"]!);
        Assert.Equal(ContentHotfixResult.None, table.Apply(document, ContentHotfixKind.Layout, "game-a"));
    }

    [Theory]
    [InlineData("""{ "schema": 2 }""")]
    [InlineData("""{ "schema": "1" }""")]
    [InlineData("""{ "programs": { "a": { "replace": [ { "path": 5, "was": 1, "now": 2 } ] } } }""")]
    [InlineData("""{ "programs": { "a": { "replace": [ { "path": "x", "now": 1 } ] } } }""")]
    [InlineData("""{ "layouts": [] }""")]
    public void Parse_RefusesATableItCannotApplySafely(string json)
    {
        Assert.Throws<JsonException>(() => ContentHotfixTable.Parse(json));
    }
}
