/*
 * Kinds of target a busy-lamp key can point at.
 */
namespace Welranex.Mobile.Models;

public enum BlfKeyKind
{
    Extension,
    RingGroup,
    SpeedDial,
    Parking
}
