namespace ComPortNative
{
    /// <summary>
    /// Factory class used to create instances of type IComHelper.
    /// </summary>
    public class ComHelperFactory
    {
        public static IComHelper GetComHelper()
        {
            // Every call returns a new, separate instance with its own port settings.
            return new ComHelper();
        }
    }
}
