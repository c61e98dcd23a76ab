using System;

namespace License.UI.Error
{
    public class VisualHandler : IErrorHandler
    {
        public void Handle(
            Error data,
            Exception ex
            )
        {
            data.Body(ex);
        }
    }
}
