/*
 * Declares a hook: GetArguments lists Type values, and AfterSave takes argument objects and
 * returns a bool plus a message.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Plugins
{
  public interface IInspectionAfterSave
    {

      Type[] GetArguments();

        bool AfterSave(IEnumerable<object> arguments, out string message);
    }
}
