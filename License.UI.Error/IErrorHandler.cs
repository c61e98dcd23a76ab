/*
 * Contract for presenting a resolved Error entry together with the exception that produced it.
 */
using System;

namespace License.UI.Error
{
    public interface IErrorHandler
    {
        public abstract void Handle(Error data, Exception ex);
    }
}
