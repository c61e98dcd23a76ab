/*
 * Resolves each exception to an Error entry through Error.Find. If Show is set, it passes the
 * entry to every registered handler in order, then runs the entry's Action unless Ignore is set.
 */
using System;
using System.Collections.Generic;

namespace License.UI.Error
{
    public class ErrorHandler
    {
        private List<IErrorHandler> Handlers { get; set; } = new List<IErrorHandler>();

        public ErrorHandler Register(IErrorHandler handler)
        {
            // Returns this, so registrations can be chained.
            Handlers.Add(handler);
            return this;
        }

        public void Run(IEnumerable<Exception> exceptions)
        {
            foreach (var ex in exceptions)
                this.Run(ex);
        }

        public void Run(Exception ex)
        {
            var data = Error.Find(ex);
            if (data.Show)
                foreach (var handler in Handlers)
                    handler.Handle(data, ex);

            if (!data.Ignore && data.Action is not null)
                data.Action();
        }
    }
}
