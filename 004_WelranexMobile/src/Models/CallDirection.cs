/*
 * Whether a recorded call came in or went out.
 */
namespace Welranex.Mobile.Models;

public enum CallDirection
{
    Inbound,
    Outbound
}
