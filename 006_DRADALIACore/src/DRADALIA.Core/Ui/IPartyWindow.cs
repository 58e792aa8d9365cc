/*
 * Lists what a party window must offer, and in Press routes one menu action to it, returning false
 * for actions it does not handle.
 */
namespace DRADALIA.Core.Ui;

// Routes one menu input to the party window.
public interface IPartyWindow
{
	PartyMenu Menu { get; }
	MenuOverlay Overlay { get; }
	bool HasPopup { get; }
	DetailsPane? DetailsPane { get; }
	public bool Closed => false;
	bool ChangesMember { get; }
	MenuDetails Details();
	bool Appraise() => false;
	void PressDetails();
	void ReleaseDetails();
	void Step();
	void MoveCursor(int by);
	void Sideways(int direction);
	void ChangeMember(int by);
	void Accept();
	bool Back();
	bool CloseMessage();

	public bool Press(MenuAction action)
	{
		switch (action)
		{
			// Details first tries to close a message and opens details only when none was closed.
			case MenuAction.Details: if (!CloseMessage()) PressDetails(); return true;
			case MenuAction.DetailsRelease: ReleaseDetails(); return true;
			// Appraise's result is dropped; the action still counts as handled.
			case MenuAction.Appraise: Appraise(); return true;
			case MenuAction.Accept: Accept(); return true;
			// MemberLeft steps the member by +1 and MemberRight by -1.
			case MenuAction.MemberLeft: ChangeMember(1); return true;
			case MenuAction.MemberRight: ChangeMember(-1); return true;
			case MenuAction.Left or MenuAction.Right: Sideways(MenuActions.Horizontal(action)); return true;
			case MenuAction.Up or MenuAction.Down: MoveCursor(MenuActions.Vertical(action)); return true;
			default: return false;
		}
	}
}
