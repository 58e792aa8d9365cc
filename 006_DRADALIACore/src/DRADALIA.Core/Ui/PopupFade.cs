using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui
    {
    /// <summary>A message the player's been shown, or a choice they've been asked — the box
    /// opens, and fades away again when it's closed.</summary>
    /// <remarks>
    /// The box is done once fully shut.
    /// </remarks>
    public sealed class PopupFade
        {
        /// <summary>How open the box is at right now, 0 shut to 255 wide open.</summary>
        public int Alpha { get; private set; }

        /// <summary>Where the box is in opening and shutting.</summary>
        public PopupFadeState State { get; private set; } = PopupFadeState.Opening;

        /// <summary>Whether the box has finished opening.</summary>
        public bool IsOpen => State == PopupFadeState.Open;

        /// <summary>Whether the box's closed all the way and shouldn't be drawn at all.</summary>
        public bool IsGone => State == PopupFadeState.Gone;

        /// <summary>Shuts the box, whether it's opening or open.</summary>
        /// <remarks>
        /// A box that's already shutting or gone is left as it is.
        /// </remarks>
        public void Close()
            {
            if (State is PopupFadeState.Opening or PopupFadeState.Open)
                State = PopupFadeState.Closing;
            }

        /// <summary>Steps the box on its way, once a frame.</summary>
        /// <remarks>
        /// Opens and shuts 60 alpha points a frame.
        /// </remarks>
        public void Advance()
            {
            switch (State)
                {
                case PopupFadeState.Opening:
                    Alpha = WidgetFade.In(Alpha, 60);

                    if (Alpha == 255)
                        State = PopupFadeState.Open;

                    return;

                case PopupFadeState.Closing:
                    Alpha = WidgetFade.Out(Alpha, 60);

                    if (Alpha == 0)
                        State = PopupFadeState.Gone;

                    return;
                }
            }
        }
    }
