/*
 * Declares a two-member enum, Release and Press, for dodge triggering.
 */
namespace Lanvevex
{
    public enum DodgeTrigger
    {
        /// <summary>
        /// As the first member, Release is the default value, zero.
        /// </summary>
        Release,
        Press
    }
}
