/*
 * Shows errors to the user as Windows Forms message boxes. Visual registers a new VisualHandler on
 * an ErrorHandler and returns Register's result. Handle uses the error's Header as the caption,
 * Body(ex) as the text and an icon mapped from its Type.
 */
namespace License.UI.Error
{
    using System;
    using System.Windows.Forms;

    public static class VisualErrorExtension
    {
        public static ErrorHandler Visual(this ErrorHandler handler)
        {
            return handler.Register(new VisualHandler());
        }
    }

    public class VisualHandler : IErrorHandler
    {
        private static System.Windows.Forms.MessageBoxIcon TypeToIcon(ErrorType type)
        {
            switch (type)
            {
                case ErrorType.Information:
                    return System.Windows.Forms.MessageBoxIcon.Information;
                case ErrorType.Warning:
                    return System.Windows.Forms.MessageBoxIcon.Warning;
                // Error and any unlisted ErrorType value fall back to the error icon.
                case ErrorType.Error:
                default:
                    return System.Windows.Forms.MessageBoxIcon.Error;
            }
        }

        public void Handle(Error data, System.Exception ex)
        {
            // MessageBox.Show is modal, so this call blocks the calling thread until the user
            // clicks OK.
            MessageBox.Show(data.Body(ex), data.Header, MessageBoxButtons.OK, TypeToIcon(data.Type));
        }
    }
}
