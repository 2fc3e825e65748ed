/*
 * Pairs the stored key of one choice with the label shown for it in the current language.
 */
namespace WorldWatch.App;

public sealed record SelectionOption(string Key, string Label);
