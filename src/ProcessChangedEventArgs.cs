/*
 * Carries the list of process changes handed to ProcessChanged handlers; the list given to the
 * constructor is stored and returned as is, without a copy.
 */
using System;
using System.Collections.Generic;

namespace ReLauncher
{
    internal class ProcessChangedEventArgs : EventArgs
    {
        private readonly List<ProcessChange> _processChanges;

        public ProcessChangedEventArgs(List<ProcessChange> processChanges)
        {
            _processChanges = processChanges;
        }

        public List<ProcessChange> ProcessChanges
        {
            get { return _processChanges; }
        }
    }
}
