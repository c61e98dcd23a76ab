namespace License.UI.Error
{
    public static class VisualErrorExtension
    {
        public static ErrorHandler Visual(this ErrorHandler handler)
        {
            return handler.Register(new VisualHandler());
        }
    }
}
