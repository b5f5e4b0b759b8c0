/*
 * Lets a component publish exceptions through an event whose arguments carry them.
 */
using System;

namespace DRAREREX.Misc
{
  using System;

  public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

  public interface IErrorReporter
  {
    event ContainingEventHandler<Exception> OnError;
  }
}
