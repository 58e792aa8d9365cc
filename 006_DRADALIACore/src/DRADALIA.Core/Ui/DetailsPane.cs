using DRADALIA.Core.Characters;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui
    {
    /// <summary>The box a list's details are shown in: opens while Details is held.</summary>
    public sealed class DetailsPane
        {
        /// <summary>The box, once it's opening, open, or closing on its way shut again.</summary>
        /// <remarks>
        /// Nothing, once it's closed fully, so pressing Details can open it afresh.
        /// </remarks>
        public PopupFade? Fade { get; private set; }

        /// <summary>Whether the player's still holding the box open.</summary>
        /// <remarks>
        /// Once the box is fully open and no longer held, it closes itself.
        /// </remarks>
        public bool Held { get; private set; }

        /// <summary>Whether there's a box at all right now.</summary>
        public bool Showing => Fade is not null;

        /// <summary>How open the box is, 0 shut to 255 wide open; 0 while there's no box.</summary>
        public int Alpha => Fade?.Alpha ?? 0;

        /// <summary>Holds Details, opening the box when <paramref name="open" /> says there's
        /// anything to go in it and there's no box yet.</summary>
        public void Press(bool open)
            {
            Held = true;

            if (open && Fade is null)
                Fade = new PopupFade();
            }

        /// <summary>The player's let Details go, and the box's closing once it can.</summary>
        public void Release() => Held = false;

        /// <summary>Steps the box on its way, once a frame — closing it, and putting it away
        /// for good once it's as shut as it gets.</summary>
        public void Advance()
            {
            var fade = Fade;

            if (fade is null)
                {
                return;
                }

            fade.Advance();

            if (fade.IsGone)
                {
                Fade = null;
                }
            else if (fade.IsOpen && !Held)
                {
                // Held for as long as the player's pressing Details; once they've let go,
                // the box shuts again on its own.
                fade.Close();
                }
            }
        }
    }
