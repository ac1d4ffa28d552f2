using System;
using System.Windows.Input;
using Gssoft.Gscad.ApplicationServices;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>
    /// Minimal ICommand that sends a GstarCAD command to the active document when
    /// the ribbon button is clicked.
    /// </summary>
    internal sealed class RibbonCommandHandler : ICommand
    {
        private readonly string _globalCommandName;

        public RibbonCommandHandler(string globalCommandName)
        {
            _globalCommandName = globalCommandName;
        }

        public event EventHandler? CanExecuteChanged
        {
            // The event is never raised because CanExecute is always true, so handlers are not
            // stored.
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            // The leading "_" asks for the global command name, and the trailing space submits it.
            // With no active document, nothing is sent.
            doc?.SendStringToExecute("_" + _globalCommandName + " ", true, false, true);
        }
    }
}
