/*
 * Checks what Store.LoadState does with a state file it can't use. A file from another schema
 * version is kept in a .v1.bak copy, and LoadState returns a fresh version-2 state. Unparsable
 * text is kept in a .bad file. Each test first empties the data folder.
 */
using PDoomTray.Core;

namespace PDoomTray.Tests;

public class StoreTests
{
    static string StatePath => Path.Combine(Store.Dir, "state.json");

    [Fact]
    public void AnotherSchemaVersionIsBackedUpAndStartsFresh()
    {
        TestEnv.Reset();
        File.WriteAllText(StatePath, """{ "schemaVersion": 1, "lastReviewSummary": "old" }""");

        var state = Store.LoadState();

        Assert.Equal(2, state.SchemaVersion);
        Assert.Null(state.LastReviewSummary);
        Assert.Contains("\"old\"", File.ReadAllText(StatePath + ".v1.bak"));
    }

    [Fact]
    public void AnUnreadableFileIsSetAsideAsBad()
    {
        TestEnv.Reset();
        File.WriteAllText(StatePath, "{ not json");

        var state = Store.LoadState();

        Assert.Empty(state.Sources);
        Assert.Equal("{ not json", File.ReadAllText(StatePath + ".bad"));
    }
}
