/*
 * Plays the opening cards at one tick per Step. Each card fades in by 15 alpha a tick, holds for
 * its own tick count, then fades out and stays dark until DarkTicks pass before the next card. The
 * logo turns only while the Nintendo card is up. Press, when skippable, ends the run at once and
 * records how many ticks went unplayed.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

// The opening presentation before the title screen: fading cards, one of them the turning logo.
public sealed class IntroCards(bool skippable)
{
	public bool Skippable { get; } = skippable;
	public const int FadeStep = 15; // alpha changes per tick
	public const int DarkTicks = 36;
	public const float LogoTurn = 2; // degrees per tick
	public const float LogoDistance = 40; // back from the eye
	public const float LogoHeight = 15; // above center
	public const int LicensedTop = 190;
	public const int LegalTop = 59;
	public const int LegalPitch = 9;
	public const int LegalGap = 5;
	public static readonly RecordId ExpansionPakImage = Image(0x3758);
	public static readonly RecordId LicensedImage = Image(250);
	public static readonly RecordId ThqImage = Image(257);
	public static readonly RecordId H2oImage = Image(222);
	public static readonly RecordId NintendoLogo = RecordId.Hex("scene", 0x25A8);
	public static readonly IReadOnlyList<int> LegalBreaks = [1, 3, 7];
	public static readonly IReadOnlyList<(IntroCard Card, int Ticks)> Cards = [(IntroCard.ExpansionPak, 30), (IntroCard.Legal, 120), (IntroCard.Nintendo, 120), (IntroCard.Thq, 120), (IntroCard.H2o, 120)];
	/// <summary>
	/// Each card takes 17 ticks of fade from 0 to 255, then its hold, then 36 ticks of fade and
	/// dark, which comes to 775 ticks in all.
	/// </summary>
	public static readonly int Ticks = Cards.Sum(c => 17 + c.Ticks + DarkTicks);
	private int _index;
	private Phase _phase;
	private int _ticks;
	private int _played;

	/// <summary>
	/// Clamped so the card stays readable after the last one ends.
	/// </summary>
	public IntroCard Card => Cards[Math.Min(_index, Cards.Count - 1)].Card;
	public int Alpha { get; private set; }
	public float LogoAngle { get; private set; }
	public bool Ended => _index >= Cards.Count;
	public int Skipped { get; private set; }

	public void Step()
	{
		if (Ended) return;
		_played++;
		if (Card == IntroCard.Nintendo)
		{
			LogoAngle += LogoTurn;
			if (LogoAngle > 360) LogoAngle -= 360;
		}
		_ticks++;
		switch (_phase)
		{
			case Phase.In:
				Alpha = Math.Min(255, Alpha + FadeStep);
				if (Alpha == 255) { _phase = Phase.Hold; _ticks = 0; }
				break;
			case Phase.Hold:
				if (_ticks >= Cards[_index].Ticks) { _phase = Phase.Out; _ticks = 0; }
				break;
			case Phase.Out:
				Alpha = Math.Max(0, Alpha - FadeStep);
				// Alpha reaches 0 after 17 of the 36 ticks, and the rest of the ticks are dark.
				if (_ticks >= DarkTicks) { _index++; _phase = Phase.In; _ticks = 0; Alpha = 0; LogoAngle = 0; }
				break;
		}
	}

	public bool Press(MenuAction action)
	{
		// Only Start, Accept or Back skip, and only when the cards are skippable.
		if (!Skippable || action is not (MenuAction.Start or MenuAction.Accept or MenuAction.Back)) return false;
		// Pressing after 100 played ticks gives 675.
		Skipped = Ticks - _played;
		_index = Cards.Count;
		Alpha = 0;
		return true;
	}

	private static RecordId Image(int borg8) => RecordId.Hex("image", borg8);

	private enum Phase { In, Hold, Out }
}
