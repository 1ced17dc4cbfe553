/*
 * Declares five named stage options with no values or behavior attached.
 */
namespace MayoPrompt
{
    public enum PromptStageSetting
    {
        FullScreen,
        Blackout,
        MirrorHorizontal,
        MirrorVertical,
        FocusGuide,
    }
}
