/*
 * Picture shown in the top band: idle, or calling while a call of the configured extension runs.
 */
namespace Copy2Call
{
    internal enum OctopusState
    {
        Idle,
        Calling
    }
}
