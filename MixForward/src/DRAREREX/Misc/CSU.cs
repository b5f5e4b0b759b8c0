/*
 * Raise an event only when its delegate is non-null; the second overload first wraps a bare value
 * in ContainingEventArgs.
 */
using System;

namespace DRAREREX.Misc
{
  /// <summary>
  /// Raises events only when they have subscribers.
  /// </summary>
  public static class CSU
  {
    public static void Call<T>(object sender, EventHandler<T> handler, T e) where T : EventArgs
    {
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    public static void Call<T>(object sender, ContainingEventHandler<T> handler, T value)
    {
      if (handler != null)
      {
        handler(sender, new ContainingEventArgs<T>(value));
      }
    }
  }
}
