namespace PDoomTray.Core;

/// <summary>
/// Review is a separate kind of job from a plain update.
/// </summary>
public enum JobKind { Update, Review }

public static class Text
{
    // The definition the P(doom) "question" actually uses — so the popup can show
    // what the number means, and the Sources tab can flag sources that ask
    // something different (an earlier year frame, a specific condition, ...).
    public const string Definition =
        "The probability that advanced AI causes human extinction, or an equally " +
        "permanent and drastic curtailment of humanity's future (an existential " +
        "catastrophe). Most sources mean \"by 2100\" or \"this century\"; where a " +
        "source states a different horizon or a condition, the Sources tab flags it.";

    /// <summary>
    /// Wikipedia text is CC BY-SA 4.0, so reusing the article's figures requires attribution.
    /// </summary>
    public const string DataCredit =
        "Estimates from Wikipedia's P(doom) article (CC BY-SA 4.0) and published " +
        "studies. Headlines via the Transformer, AI Safety Newsletter and Import AI " +
        "newsletters, Hacker News and GDELT.";
}
