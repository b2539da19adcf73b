using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>
    /// A request to play a sound (published with <see cref="SoundRequestEvent"/>): the sound, an
    /// optional text that goes with it (logged, and the only content of a NoFile request), and
    /// whether it repeats.
    /// </summary>
    public class SoundInfo
    {
        /// <summary>Whether and how a sound repeats until a <see cref="SoundStopNagRequestEvent"/> for it.</summary>
        public enum PlayOptions
        {
            /// <summary>Plays once.</summary>
            None,
            /// <summary>Plays again and again, a short pause apart.</summary>
            LoopSound,
            /// <summary>Plays again at the nag interval.</summary>
            NagInterval,
        }

        //---------------------------------------------------------------------------------------------
        public SoundInfo(SoundFiles sound, string text = null, PlayOptions options = PlayOptions.None)
        {
            Sound = sound;
            Text = text;
            Options = options;
        }

        public SoundFiles Sound { get; }

        public string Text { get; }

        public PlayOptions Options { get; }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return string.IsNullOrEmpty(Text) ? $"{Sound} ({Options})" : $"{Sound} ({Options}): {Text}";
        }
    }
}
