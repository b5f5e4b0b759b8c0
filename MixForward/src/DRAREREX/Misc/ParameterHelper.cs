using System;

namespace DRAREREX.Misc
{
  public static class ParameterHelper
  {
    /// <summary>
    /// Returns the argument; throws ArgumentNullException when it is null.
    /// </summary>
    public static T CheckNull<T>(T value) where T : class
    {
      if (value == null)
      {
        throw new ArgumentNullException();
      }
      return value;
    }
  }
}
