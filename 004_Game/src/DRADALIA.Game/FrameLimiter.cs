using Godot;
using System.Runtime.CompilerServices;

namespace DRADALIA.Game;

/// <summary>
/// Caps the frame rate: once a frame has been drawn, whatever is
/// left of that frame's allowance is waited out.
/// </summary>
public sealed partial class FrameLimiter : Node
{
	public int Limit { get; set; }

	private ulong _deadline;

	public FrameLimiter()
	{
		Name = "FrameLimiter";
	}

	public override void _EnterTree()
	{
		RenderingServer.FramePostDraw += Wait;
	}

	public override void _ExitTree()
	{
		// Unhooked so a node out of the tree stops delaying frames.
		RenderingServer.FramePostDraw -= Wait;
	}

	private void Wait()
	{
		// Zero or less means no cap, and it avoids dividing by zero below.
		if (Limit <= 0)
			return;

		// Microseconds per frame, truncated: a limit of 60 gives 16,666.
		ulong budget = 1_000_000UL / (ulong)Limit;

		// Deadlines advance by whole budgets, so a frame that ran a
		// little late is made up on the next one.
		_deadline += budget;

		ulong now = Time.GetTicksUsec();

		if (now < _deadline)
			OS.DelayUsec((int)(_deadline - now));
		else if (now - _deadline > budget)
		{
			// More than a whole frame behind: start over from now
			// rather than rushing to catch up.
			_deadline = now;
		}
	}
}
