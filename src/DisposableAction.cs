/*
 * Runs a given action when the object is disposed, for example at the end of a using block, and
 * runs it at most once.
 */
using System;

namespace LogLib
{
    public sealed class DisposableAction : IDisposable
    {
        private Action action;

        public DisposableAction(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            if (action != null)
            {
                action();
                action = null;
            }
        }
    }
}
