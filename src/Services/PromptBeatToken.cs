/*
 * Bundles a word's display text, syllables, pause and OrpIndex, and totals its beats.
 */
using System;

namespace MayoPrompt.Services;

public readonly record struct PromptBeatToken(
    string DisplayText,
    int SyllableCount,
    double PauseBeats,
    int OrpIndex)
{
    /// <summary>
    /// Zero syllables still count as one beat, and negative pauses add nothing: 0 syllables with
    /// pause -2 gives 1.
    /// </summary>
    public double TotalBeats => Math.Max(1, SyllableCount) + Math.Max(0, PauseBeats);
}
