/*
 * Lists six transition kinds; None comes first, so it is the default value.
 */
using System.Runtime.CompilerServices;

namespace Flow.Forms
{
    public enum SubViewTransition
    {
        None, Fade, Slide, Grow, Delay, Below
    }
}
