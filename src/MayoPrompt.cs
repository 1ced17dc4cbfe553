/*
 * Immutable event-argument types carry prompt playback, position, speed and stage-setting changes
 * to handlers; each constructor copies its arguments into get-only properties, so a handler sees
 * the values as they were when the event was raised.
 */
using System;
namespace MayoPrompt
{
    public sealed class PromptPlaybackStateChangedEventArgs : EventArgs
    {
        public PromptPlaybackStateChangedEventArgs(bool isPlaying, bool reachedEnd)
        {
            IsPlaying = isPlaying;
            ReachedEnd = reachedEnd;
        }

        public bool IsPlaying { get; }
        public bool ReachedEnd { get; }
    }

    public sealed class PromptPositionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Values are stored unchecked, so Progress is neither clamped nor computed from
        /// VerticalOffset and MaximumOffset here.
        /// </summary>
        public PromptPositionChangedEventArgs(
            double progress,
            double verticalOffset,
            double maximumOffset)
        {
            Progress = progress;
            VerticalOffset = verticalOffset;
            MaximumOffset = maximumOffset;
        }

        public double Progress { get; }
        public double VerticalOffset { get; }
        public double MaximumOffset { get; }
    }

    public sealed class PromptSpeedChangedEventArgs : EventArgs
    {
        public PromptSpeedChangedEventArgs(double speed)
        {
            Speed = speed;
        }

        public double Speed { get; }
    }

    public sealed class PromptStageSettingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The setting is not validated, so any enum value, including an undefined one, is
        /// accepted.
        /// </summary>
        public PromptStageSettingChangedEventArgs(
            PromptStageSetting setting,
            bool value)
        {
            Setting = setting;
            Value = value;
        }

        public PromptStageSetting Setting { get; }
        public bool Value { get; }
    }
}
