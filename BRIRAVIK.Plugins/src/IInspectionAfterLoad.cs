/*
 * Declares a hook: GetArguments lists Type values, and AfterLoad takes argument objects and
 * returns a bool plus a message.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Plugins
{
  public interface IInspectionAfterLoad
    {

      Type[] GetArguments();

        bool AfterLoad(IEnumerable<object> arguments, out string message);
    }
}
