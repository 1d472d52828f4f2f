/*
 * Two door positions, open or shut, as a state value.
 */
namespace Dalvidex.Core;

public enum DoorState
{
    Open,
    Shut
}
