namespace PDoomTray.Core;

/// <summary>One row of the structured community-estimates table, aligned by property.</summary>
public sealed record WikiRow(
    string Name,
    string ValueText,
    DateOnly? Date,
    bool DateFromCitation,
    string Role,
    string Note,
    string Url);
