/*
 * Carries the argument array forwarded to a main instance on activation.
 */
using System;

namespace QuateRo
{
    public class ActivateEventArgs : EventArgs
    {
        public string[] Args { get; private set; }

        public ActivateEventArgs(string[] args)
        {
            Args = args;
        }
    }
}
