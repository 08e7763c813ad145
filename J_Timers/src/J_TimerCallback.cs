/*
 * Signature for timer handlers; receives the J_Timer that fired.
 */
namespace J_Timers
{
    public delegate void J_TimerCallback(J_Timer firedBy);
}
