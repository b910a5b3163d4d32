using Welranex.Mobile.Models;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// A line key on the board, one row per key. Each row carries the number, the display
/// face, the status colour, the font name to draw the face in, the accessible tooltip,
/// and whether the line is ringing.
/// </summary>
public sealed record BlfKeyRow(
	string Number,
	string FaceText,
	Color StatusColor,
	string FaceFont,
	// The face never costs the identity: this is what the tooltip carries when the face
	// was shortened.
	string Tooltip,
	bool IsRinging);
