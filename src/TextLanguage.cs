/*
 * Lists the text language choices: automatic, English, or Portuguese.
 */
namespace ValheimHolster
{
    public enum TextLanguage
    {
        Auto,
        English,
        Portuguese,
    }
}
