/*
 * Plain data holder pairing a title and icon source string with a target Type.
 */
using System;

namespace Flow.Forms
{
    public class MasterPageItem
    {
        public string Title { get; set; }

        public string IconSource { get; set; }

        public Type TargetType { get; set; }
    }
}
