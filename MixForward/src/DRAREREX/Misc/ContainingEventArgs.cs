using System;

namespace DRAREREX.Misc
{
  /// <summary>
  /// Event arguments carrying one value, such as an exception.
  /// </summary>
  public class ContainingEventArgs<T> : EventArgs
  {
    public ContainingEventArgs(T value)
    {
      Value = value;
    }

    public T Value { get; private set; }
  }
}
