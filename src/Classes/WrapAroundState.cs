/*
 * Lists four wrap-around states; the odd values 1 and 3 are the enabled ones.
 */
namespace Classes
{
    public enum WrapAroundState
    {
        Disabled = 0x0,
        Enabled = 0x1,
        DisabledMemoryIsFull = 0x2,
        EnabledTriggered = 0x3
    }
}
